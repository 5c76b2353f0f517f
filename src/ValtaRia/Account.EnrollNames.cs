namespace ValtaRia
{
    // Column and parameter names the enrollment cancel/validate jobs (EnrollController.ClassScheds) pass to the account code.
    public static partial class Account
    {
        public const string Field_Ref = "ref", Field_Validated = "validated";
    }
}
