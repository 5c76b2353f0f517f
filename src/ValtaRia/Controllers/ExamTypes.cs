using System;

namespace ValtaRia.Controllers
{
	/// <summary>Period id and name, exam id and code, and the instructor rows of an evaluation.</summary>
	public class PeriodExamBundle<T1, T2, T3, T4, T5> : Tuple<T1, T2, T3, T4, T5>
	{
		public PeriodExamBundle(T1 period, T2 periodName, T3 exam, T4 examCode, T5 rows) : base(period, periodName, exam, examCode, rows) { }
	}

	/// <summary>Whether a schedule is open, its id and its dates.</summary>
	public class ExamSchedTuple<T1, T2, T3> : Tuple<T1, T2, T3>
	{
		public ExamSchedTuple(T1 hasSched, T2 schedId, T3 dates) : base(hasSched, schedId, dates) { }
	}
}
