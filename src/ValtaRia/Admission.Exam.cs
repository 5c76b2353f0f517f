namespace ValtaRia
{
    public static partial class Admission
    {
        // Entrance exam schedules (ENT_EXAM_SCHED) and their time slots (ENT_EXAM_TIME), read by
        // ExamController. Dates are integer dates (TDateTime.NowInt).
        public const string SqlEntExamDates = "SELECT ID, LEVEL, COURSE, APPLY_START, APPLY_END, REQUIRE_TYPE, START, END FROM ENT_EXAM_SCHED ORDER BY START, ID";
        public const string SqlEntExamTime = "SELECT T.ID, T.SLOTS, S.REQUIRE_TYPE, T.TIME FROM ENT_EXAM_TIME T INNER JOIN ENT_EXAM_SCHED S ON T.SCHED=S.ID WHERE S.LEVEL=@lvl AND (S.COURSE=@course OR S.COURSE=0) AND @date BETWEEN S.START AND S.END ORDER BY T.ID";
        public const string SqlEntExamSched = "SELECT ID, NAME FROM ENT_EXAM_SCHED WHERE LEVEL=@lvl AND START<=@end AND END>=@start ORDER BY START, ID";
    }
}
