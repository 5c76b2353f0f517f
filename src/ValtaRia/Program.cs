/*
 * Declares the record shapes that are serialized with MessagePack, plus three small pairing
 * records. The classes marked MessagePackObject use integer Key attributes, so each one is written
 * as an array ordered by key number instead of by field name. Some records nest others: a discount
 * holds detail rows, and a rubric criterion holds levels.
 */
using System.Collections.Generic;
using MessagePack;
using ValtaRia;
using TWebApi;

namespace ValtaRia {
	/// <summary>
	/// Each Key number fixes the field's slot in the serialized array. Keys 0 to 37 must stay
	/// unique and unchanged, or data already serialized will be read into the wrong fields.
	/// </summary>
	[MessagePackObject()]
	public class SubCacheRec {
		[Key(0)]
		public string Code;
		[Key(1)]
		public string Name;
		[Key(2)]
		public string MiddleName;
		[Key(3)]
		public byte Type;
		[Key(4)]
		public byte Campus;
		[Key(5)]
		public string Passwordh;
		[Key(6)]
		public string ParentPwd;
		[Key(7)]
		public uint Photo;
		[Key(8)]
		public byte Sex;
		[Key(9)]
		public byte Level;
		[Key(10)]
		public byte Dept;
		[Key(11)]
		public ushort Course;
		[Key(12)]
		public ushort Curr;
		[Key(13)]
		public byte Regular;
		[Key(14)]
		public string Email;
		[Key(15)]
		public ushort HomeZip;
		/// <summary>
		/// Stored as an int, not a DateTime, so its encoding is whatever the writing code chose.
		/// </summary>
		[Key(16)]
		public int BirthDate;
		[Key(17)]
		public ushort Nationality;
		[Key(18)]
		public string CpNo;
		[Key(19)]
		public long Lrn;
		[Key(20)]
		public string FaName;
		[Key(21)]
		public string FaFirst;
		[Key(22)]
		public string FaMiddle;
		[Key(23)]
		public string FaCpNo;
		[Key(24)]
		public uint FaIncome;
		[Key(25)]
		public string MoName;
		[Key(26)]
		public string MoFirst;
		[Key(27)]
		public string MoMiddle;
		[Key(28)]
		public string MoCpNo;
		[Key(29)]
		public uint MoIncome;
		[Key(30)]
		public string GuName;
		[Key(31)]
		public string GuCpNo;
		[Key(32)]
		public ushort Disability;
		[Key(33)]
		public byte Tribe;
		[Key(34)]
		public uint HomeStreet;
		[Key(35)]
		public uint HomeAddress;
		[Key(36)]
		public byte ShsStrand;
		[Key(37)]
		public byte Year;

	}

	/// <summary>
	/// Keys 0 to 21 are positional. Inserting a field between existing keys shifts nothing, but
	/// renumbering an existing key does.
	/// </summary>
	[MessagePackObject()]
	public class SubjectCacheRec {
		[Key(0)]
		public string Code;
		[Key(1)]
		public string Name;
		[Key(2)]
		public string CourseNo;
		[Key(3)]
		public ushort Units;
		[Key(4)]
		public ushort TfUnits;
		[Key(5)]
		public ushort LecUnits;
		[Key(6)]
		public ushort LabUnits;
		[Key(7)]
		public ushort LoadUnits;
		[Key(8)]
		public ushort LecHours;
		[Key(9)]
		public ushort LabHours;
		[Key(10)]
		public ushort TotHours;
		[Key(11)]
		public byte Level;
		[Key(12)]
		public byte Form9;
		[Key(13)]
		public byte IsParent;
		[Key(14)]
		public ushort Parent;
		[Key(15)]
		public ushort Minimum;
		[Key(16)]
		public ushort Maximum;
		[Key(17)]
		public byte NoTuition;
		[Key(18)]
		public byte NoGrade;
		[Key(19)]
		public byte OrderNo;
		[Key(20)]
		public byte Professional;
		[Key(21)]
		public byte Enclose;

	}

	/// <summary>
	/// The same positional key rule applies. Choices and Pics are plain strings, so any inner
	/// structure they carry is left to the code that reads them.
	/// </summary>
	[MessagePackObject()]
	public class TestItemCacheRec {
		[Key(0)]
		public string Code;
		[Key(1)]
		public string Name;
		[Key(2)]
		public string Choices;
		[Key(3)]
		public string Pics;
		[Key(4)]
		public ushort Subject;
		[Key(5)]
		public uint Compet;
		[Key(6)]
		public byte TType;
		[Key(7)]
		public byte QType;
		[Key(8)]
		public byte Difficulty;
		[Key(9)]
		public byte Rubric;
		[Key(10)]
		public byte Answer;
		[Key(11)]
		public string Rationale;

	}

	/// <summary>
	/// Fields use different integer widths. MessagePack writes each value in its smallest fitting
	/// encoding, so the payload size depends on the values rather than the declared types.
	/// </summary>
	[MessagePackObject()]
	public class ClassCacheRec {
		[Key(0)]
		public string Code;
		[Key(1)]
		public ushort Period;
		[Key(2)]
		public ushort Section;
		[Key(3)]
		public byte Dept;
		[Key(4)]
		public ushort Subject;
		[Key(5)]
		public ushort Units;
		[Key(6)]
		public ushort TfUnits;
		[Key(7)]
		public ushort LecUnits;
		[Key(8)]
		public ushort LabUnits;
		[Key(9)]
		public ushort Minimum;
		[Key(10)]
		public ushort Maximum;
		[Key(11)]
		public ushort Dissolved;
		[Key(12)]
		public ushort Special;
		[Key(13)]
		public ushort Petitioned;
		[Key(14)]
		public ushort DayTime;
		[Key(15)]
		public uint MergeIn;
		[Key(16)]
		public byte Base;
		[Key(17)]
		public string Url;
		[Key(18)]
		public byte Locked;
		[Key(19)]
		public bool NoSched;

	}

	/// <summary>
	/// Mixes decimal fields (TfRate, Amount) with byte rate fields and several bool flags, each in
	/// its own keyed slot.
	/// </summary>
	[MessagePackObject()]
	public class DiscountRec {
		[Key(0)]
		public ushort Id;
		[Key(1)]
		public string Name;
		[Key(2)]
		public ushort Coa;
		[Key(3)]
		public uint Sub;
		[Key(4)]
		public byte MinUnits;
		[Key(5)]
		public byte TfUnits;
		[Key(6)]
		public decimal TfRate;
		[Key(7)]
		public byte MiscRate;
		[Key(8)]
		public byte LabRate;
		[Key(9)]
		public byte OthRate;
		[Key(10)]
		public byte SuppRate;
		[Key(11)]
		public decimal Amount;
		[Key(12)]
		public bool PaidByStud;
		[Key(13)]
		public bool Validate;
		[Key(14)]
		public bool NetDisc;
		[Key(15)]
		public bool Independent;
		[Key(16)]
		public bool NoPostSL;
		/// <summary>
		/// The nested detail list is serialized inside this record, so DiscountDetRec must also be
		/// MessagePack-serializable. A null list is written as nil.
		/// </summary>
		[Key(17)]
		public List<DiscountDetRec> DiscountDet;

	}

	[MessagePackObject()]
	public class GradeConversionRec {
		[Key(0)]
		public byte ToSys;
		/// <summary>
		/// Nested dictionaries are serialized as nested maps, keyed first by byte and then by uint.
		/// Dictionary keys cannot repeat at either level.
		/// </summary>
		[Key(1)]
		public Dictionary<byte, Dictionary<uint, ushort>> Conversion;
		/// <summary>
		/// Written as an array of ushort arrays. The inner arrays may differ in length.
		/// </summary>
		[Key(2)]
		public List<ushort[]> Internal;

	}

	[MessagePackObject()]
	public class RubricCritRec {
		[Key(0)]
		public string Name;
		[Key(1)]
		public byte Percent;
		[Key(2)]
		public byte No;
		/// <summary>
		/// Each criterion carries its own levels array, serialized inline as RubricLevelRec
		/// entries.
		/// </summary>
		[Key(3)]
		public RubricLevelRec[] Levels;

	}

	[MessagePackObject()]
	public class RubricLevelRec {
		[Key(0)]
		public string Name;
		[Key(1)]
		public byte Percent;

	}

	/// <summary>
	/// Unlike the records above, this class and the next two carry no MessagePack attributes.
	/// </summary>
	public class SubPeriodRec {
		public uint Sub;
		public ushort Period;

	}

	public class SubStartRec {
		public uint Sub;
		public int Start;

	}

	public class InstPeriodRec {
		public ushort Inst;
		public ushort Period;

	}

	/// <summary>
	/// Keys 0 to 24 are positional, like the other cached records. Date is an int whose format is
	/// left to the writing code.
	/// </summary>
	[MessagePackObject()]
	public class EnrollNoCacheRec {
		[Key(0)]
		public byte Level;
		[Key(1)]
		public byte Dept;
		[Key(2)]
		public ushort Course;
		[Key(3)]
		public ushort Curr;
		[Key(4)]
		public byte Year;
		[Key(5)]
		public ushort Section;
		[Key(6)]
		public byte New;
		[Key(7)]
		public byte Freshman;
		[Key(8)]
		public byte Transferee;
		[Key(9)]
		public byte Regular;
		[Key(10)]
		public byte Returnee;
		[Key(11)]
		public byte Shifter;
		[Key(12)]
		public byte CrossEnr;
		[Key(13)]
		public byte Foreigner;
		[Key(14)]
		public byte TransNat;
		[Key(15)]
		public byte Modality;
		[Key(16)]
		public ushort AssDown;
		[Key(17)]
		public byte Graduating;
		[Key(18)]
		public byte AddDrop;
		[Key(19)]
		public byte LateEnr;
		[Key(20)]
		public byte AssessLock;
		[Key(21)]
		public byte Validated;
		[Key(22)]
		public byte Cancelled;
		[Key(23)]
		public byte ReAssess;
		[Key(24)]
		public int Date;

	}
}
