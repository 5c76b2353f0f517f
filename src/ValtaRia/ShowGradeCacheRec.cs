/*
 * MessagePack-serializable record of dates, terms and a final-grade index, under fixed keys 0 to
 * 2.
 */
using System.Collections.Generic;

namespace ValtaRia {
  [MessagePack.MessagePackObject]
  public class ShowGradeCacheRec{
    [MessagePack.Key(0)]
    public List<int>     Dates;
    [MessagePack.Key(1)]
    public List<string>  Terms;
    [MessagePack.Key(2)]
    public int           FinalGradeIndex;
  }

}
