namespace ValtaRia
{
    // Table and column names the enrollment controllers write into their SQL text.
    public static partial class Lookup {
        public const string Table_PreEnl = "pre_enl", Table_EnlSub = "enl", Table_Stud = "stud", Table_CurrEnl = "curr_enl";
        public const string Field_Section = "section", Field_Units = "units", Field_Gender = "gender", Field_GradeP = "grade_p",
            Field_Remarks = "remarks", Field_PreGrade = "pre_grade", Field_PreRem = "pre_rem";
    }
}
