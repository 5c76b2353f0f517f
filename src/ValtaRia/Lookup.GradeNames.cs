namespace ValtaRia
{
    // Table and column names that Grade.cs (and the enrollment code, as parameter names) writes into its SQL text.
    public static partial class Lookup {
        public const string Table_Enroll = "enroll", Table_Class = "class", Table_Students = "students", Table_Deck = "deck",
            Table_AuthorizeGrading = "authorize_grading", Table_MasteryLevel = "mastery_level", Table_InstEvalLevel = "inst_eval_level",
            Table_InstEvalPeriod = "inst_eval_period", Table_MultiChoiceQuestion = "multi_choice_question", Table_TeacherQuestion = "teacher_question",
            Table_ExamStd = "exam_std", Table_ExamAnsDet = "exam_ans_det", Table_OptCode = "opt_code", Table_ShowIndivGrad = "show_indiv_grad",
            Table_GrConv = "gr_conv";
        /// <summary>
        /// Field_EnrollNo here is "enroll_no", while Enroll.Field_EnrollNo is "SUB"; each is read
        /// through its own class.
        /// </summary>
        public const string Field_pk = "pk", Field_Subject = "subject", Field_Enroll = "enroll", Field_Teacher = "teacher",
            Field_TeacherSecond = "teacher_second", Field_TeacherCorres = "teacher_corres", Field_Reg_1 = "reg_1", Field_MP1 = "mp1",
            Field_MP2 = "mp2", Field_MP3 = "mp3", Field_MP4 = "mp4", Field_TermType = "term_type", Field_InpType = "inp_type",
            Field_InpTypeSecond = "inp_type_second", Field_InpType2 = "inp_type2", Field_Status = "status", Field_BlockApp = "block_app",
            Field_UserDate = "user_date", Field_Locked = "locked", Field_GradeRem = "grade_rem", Field_GradeRemCode = "grade_rem_code",
            Field_LkGrade = "lk_grade", Field_ParentClass = "parent_class", Field_PctFrom = "pct_from", Field_deck = "deck",
            Field_Form1 = "form1", Field_Form2 = "form2", Field_Form5 = "form5", Field_Ans = "ans", Field_OptImg = "opt_img",
            Field_Grade = "grade", Field_EnrollNo = "enroll_no", Field_ClassId = "class_id", Field_UserCurr = "user_curr",
            Field_Pwd = "pwd", Field_PreReq = "pre_req", Field_SubjectEquiv = "subject_equiv";
        // The condition that follows Field_Status: a row that is allowed.
        public const string AllowedFlag = "=1";
    }
}
