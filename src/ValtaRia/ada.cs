/// <summary>
/// Hidden strings of the schedule code, kept like ResourceStrings: not decoded, a lookup raises an
/// error that names the string it could not get.
/// </summary>
public static class ada
{
    public static string gck(int id) => throw new HiddenStringException(nameof(ada), id);
}
