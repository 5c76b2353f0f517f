namespace ValtaRia {
    // Lookup names read by Program.Login.cs (LoadSetup, ChangePassword, ImportGradeWorkbook).
    public static partial class Lookup {
        public const string Yes = "1";
        public const string Field_Passwordh_Name = "Passwordh";
        public const string Field_ParentPwd_Name = "ParentPwd";
        public const string Tmp_GwaData = nameof(Tmp_GwaData);
    }
}
