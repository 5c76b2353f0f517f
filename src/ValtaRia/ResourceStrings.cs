using System;

/// <summary>
/// The program's hidden strings (SQL, parameter names, messages) are not part of this source, and
/// they are not decoded here. A lookup names the string it could not get, and the job that asked
/// for it stops there.
/// </summary>
public static class ResourceStrings
{
    public static string LookupString(int id) => throw new HiddenStringException(nameof(ResourceStrings), id);
}

public sealed class HiddenStringException : InvalidOperationException
{
    public HiddenStringException(string source, int id) : base($"{source}: hidden string {id} is not available") { }
}
