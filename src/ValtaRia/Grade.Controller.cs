namespace ValtaRia
{
    public static partial class Grade
    {
        // Placeholder rows of the score tables (GradeController.PgRetrieveTestItemAnalysis): real
        // classes are numbered from DummyClass upward, and exam number DummyExam holds no real exam.
        public const uint DummyClass = 1;
        public const byte DummyExam = 0;

        // Parameters as GradeController.PgQuerySubjectGrade fills them.
        public const string SqlScoreUpdateRancGrd = "UPDATE scores_exam_def_clob SET p_score=?p_score,p_grade=?p_grade,show_grade=?show_grade WHERE scores_exam_id=?scores_exam_id AND subject=?subject AND class_id=?class_id";
        public const string SqlClassUpdateState = "UPDATE class_period SET state=1 WHERE class_id=?class_id";
    }
}
