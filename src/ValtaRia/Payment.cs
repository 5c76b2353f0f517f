/*
 * Holds plain records made only of public fields, with no methods, so outside code sets and reads
 * every value. Each field of a reference type, such as a string, list, array or dictionary, stays
 * null until something assigns it. DownRec, AssDictRec and DownDictRec carry MessagePack
 * attributes with integer keys, so they serialize as positional arrays, while the other classes
 * have no serialization attributes. AssDictRec and DownDictRec each pair a collection of header
 * records with their detail records.
 */
namespace ValtaRia
{
    public class NotifyRec
    {
        public ushort Period;
        public byte Type;
        public ushort Resource;
        public byte AutoOpen;
        public byte LogType;
    }

    public class FeeRec
    {
        public ushort Fee;
        public string FeeName;
        public string ShortName;
        public byte Type;
        public byte TypeOrder;
        public ushort Parent;
        public byte Scheme;
        public byte Departmental;
        public byte Detailed;
        public byte Professional;
        public ushort Units;
        public decimal Rate;
        public decimal Amount;
        /// <summary>
        /// No length is fixed here, so the array stays null until a caller assigns one and its size
        /// is whatever that caller chooses.
        /// </summary>
        public decimal[] DiscAmt;
        public decimal Net;

    }

    /// <summary>
    /// Each Key number fixes the field's slot in the serialized array, so renumbering, reusing or
    /// dropping a key makes data written earlier land in the wrong fields; a new field takes the
    /// next unused number, 21.
    /// </summary>
    [MessagePack.MessagePackObject]
    public class DownRec
    {
        [MessagePack.Key(0)]
        public ushort Id;
        [MessagePack.Key(1)]
        public string Code;
        [MessagePack.Key(2)]
        public byte Level;
        [MessagePack.Key(3)]
        public byte Dept;
        [MessagePack.Key(4)]
        public ushort Course;
        [MessagePack.Key(5)]
        public byte Year;
        [MessagePack.Key(6)]
        public bool New;
        [MessagePack.Key(7)]
        public bool DownBalNext;
        [MessagePack.Key(8)]
        public bool DownPrev;
        [MessagePack.Key(9)]
        public bool DownMisc;
        [MessagePack.Key(10)]
        public bool DownLab;
        [MessagePack.Key(11)]
        public bool DownOther;
        [MessagePack.Key(12)]
        public bool DownSupp;
        [MessagePack.Key(13)]
        public bool DownDepartmental;
        [MessagePack.Key(14)]
        public bool DownAccDist;
        [MessagePack.Key(15)]
        public bool DivideBalance;
        /// <summary>
        /// Unlike the bool flags around it, this is an int, so it holds a count or value rather
        /// than a yes or no.
        /// </summary>
        [MessagePack.Key(16)]
        public int DownFixed;
        [MessagePack.Key(17)]
        public decimal ChargeRate;
        [MessagePack.Key(18)]
        public bool ChargeTfOnly;
        [MessagePack.Key(19)]
        public ushort ChargeFee;
        [MessagePack.Key(20)]
        public ushort Discount;
    }

    public class PaymentRec
    {
        public byte No;
        public string Name;
        public decimal Amount;
        public int DueDate;
    }

    public class EnrollRec
    {
        public uint Sub;
        public ushort Period;
        public uint EnrollNo;
        public byte Level;
        public byte Dept;
        public byte Campus;
        public ushort Course;
        public ushort Section;
        public byte Year;
        public byte TfLevel;
        public byte New;
        public byte Freshman;
        public byte Returnee;
        public byte Shifter;
        public byte CrossEnr;
        public byte SpecAss;
        public byte Regular;
        public byte Extension;
        public byte Internal;
        public byte Review;
        public byte Exclusive;
        public byte Override;
        public byte Transferee;
        public byte Foreigner;
        public byte Transnat;
        public byte Modality;
        public byte Graduating;
        public byte AddDropCount;
        /// <summary>
        /// Unlike its byte neighbours this field is signed, so it holds -128 to 127 and can store
        /// negative values, while the byte fields hold 0 to 255.
        /// </summary>
        public sbyte DropRetPercent;
        public byte LateEnrDays;

        public ushort AssDownId;

        public int Date;
        public string Code;
        public byte Sex;

        public byte AssTotMisc;
        public byte AssTotLab;
        public byte AssTotOther;
        public byte AssTotDisc;

        public byte AssDownFirstPay;
    }

    public class EnrolledSubjectRec
    {
        public uint Class;
        public ushort Subject;
        public ushort Units;
        public ushort TfUnits;
        public ushort LabUnits;
        public ushort Hours;
        public byte Professional;
        /// <summary>
        /// The list starts as null, so code adding ushort values must create it first.
        /// </summary>
        public System.Collections.Generic.List<ushort> Fees;
        public byte noTuition;
    }

    public class EnrolledRoomRec
    {
        public uint Class;
        public ushort Room;
        public ushort Units;
        public ushort TfUnits;
        public ushort LabUnits;
        public ushort Hours;
    }
    /// <summary>
    /// Key 0 and key 1 fix the array order of the two collections, which serialize together as one
    /// object.
    /// </summary>
    [MessagePack.MessagePackObject]
    public class AssDictRec
    {
        /// <summary>
        /// Dictionary keys are unique, so two entries with the same uint key cannot both be kept,
        /// and writing through the indexer keeps only the last one.
        /// </summary>
        [MessagePack.Key(0)]
        public System.Collections.Generic.Dictionary<uint, AssRec> Ass;
        [MessagePack.Key(1)]
        public System.Collections.Generic.List<AssDetRec> AssDet;
    }
    [MessagePack.MessagePackObject]
    public class DownDictRec
    {
        [MessagePack.Key(0)]
        public System.Collections.Generic.List<DownRec> Down;
        /// <summary>
        /// Each ushort key maps to its own list of DownDetRec, so details are looked up by key
        /// rather than by their position in the Down list.
        /// </summary>
        [MessagePack.Key(1)]
        public System.Collections.Generic.Dictionary<ushort, System.Collections.Generic.List<DownDetRec>> DownDet;
    }
    public class DiscRec
    {
        public uint DiscountNo;
        public DiscountRec DiscountRec;
        public int Date;
    }
    public class BillPeriodRec
    {
        public ushort Period;
        public string PeriodName;
        public int Start;
        public byte DisableStud;
    }

}
