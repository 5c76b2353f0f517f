/*
 * Plain record classes with public fields only and no constructors, methods or checks. Any holder
 * can overwrite any field, and unset fields keep the defaults: null strings, zero numbers, false
 * bools.
 */
namespace ValtaRia
{
    public class SubRec
    {
        /// <summary>
        /// Id and SerialNo are 32-bit, while RandNo is 64-bit, so narrowing RandNo to uint needs an
        /// explicit cast.
        /// </summary>
        public uint Id;
        public string Code;
        public string Name;
        public uint SerialNo;
        public ulong RandNo;
        public byte CardType;
        public uint Photo;
        public string Filename;
    }

    /// <summary>
    /// All fields are value types, so a new instance starts with zeros and false, and nothing here
    /// rejects out-of-range values.
    /// </summary>
    public class RequestIndividualGrades
    {
        public uint Sub;
        public byte Level;
        public ushort Course;
        public ushort Period;
        public bool IgnoreCurr;
        public byte Student;
    }

    public class GradeFinalRec
    {
        public int Start;
        public ushort Period;
        public ushort School;
        public uint ControlNo;
        public uint Subject;
        public string SubjCode;
        public string SubjName;
        /// <summary>
        /// These three grades are unsigned 16-bit, holding 0 to 65535 and never a negative value.
        /// </summary>
        public ushort OrigGrade;
        public ushort Grade;
        public ushort PreGrade;
        public ushort Units;
        public ushort Hours;
        public byte Remark;
        public byte PreRem;
        public byte GradingSystem;
        public ushort Inst;
        public byte Form9Type;
        public byte EvalResult;
        public ushort CurrSubj;
        public byte ExcludeFromAverage;
        public bool External;
    }

    public class GradeFinalAverageRec
    {
        public int Start;
        public ushort Period;
        public ushort School;
        /// <summary>
        /// Subject is 16-bit here but 32-bit in GradeFinalRec, so copying it across needs a
        /// narrowing cast.
        /// </summary>
        public ushort Subject;
        public ushort OrigGrade;
        public ushort Grade;
        public ushort Units;
        public byte Remark;
        public byte GradingSystem;
        public byte EvalResult;
    }

    /// <summary>
    /// Repeats GradeFinalRec's fields in the same order and types, adding four numbered grade and
    /// remark pairs and GradeP after SubjName.
    /// </summary>
    public class GradeTermRec
    {
        public int Start;
        public ushort Period;
        public ushort School;
        public uint ControlNo;
        public uint Subject;
        public string SubjCode;
        public string SubjName;
        public ushort Grade1;
        public ushort Grade2;
        public ushort Grade3;
        public ushort Grade4;
        public ushort GradeP;
        public byte Remark1;
        public byte Remark2;
        public byte Remark3;
        public byte Remark4;
        public ushort OrigGrade;
        public ushort Grade;
        public ushort PreGrade;
        public ushort Units;
        public ushort Hours;
        public byte Remark;
        public byte PreRem;
        public byte GradingSystem;
        public ushort Inst;
        public byte Form9Type;
        public byte EvalResult;
        public ushort CurrSubj;
        public byte ExcludeFromAverage;
        public bool External;
    }

    public class CodeNameRec
    {
        public string Code;
        public string Name;
        /// <summary>
        /// As a byte, SequenceNumber ranges from 0 to 255.
        /// </summary>
        public byte SequenceNumber;
    }
}
