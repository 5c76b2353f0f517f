namespace ValtaRia
{
    public static partial class Grade
    {
        // The classes a student takes in a period, with their instructors, grouped by class for
        // the instructors' evaluation (ExamController.InstEval).
        public const string SqlInstEval = "SELECT SUB_TAKEN.CLASS, CLASS.INST FROM SUB_TAKEN INNER JOIN CLASS ON SUB_TAKEN.CLASS=CLASS.ID WHERE SUB_TAKEN.SUB=@sub AND CLASS.PERIOD=@period AND SUB_TAKEN.DROP_DATE=0 ORDER BY SUB_TAKEN.CLASS";
    }
}
