using System;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("ElroRia.Tests")]

/// <summary>English texts of the add-in's installer prompts (read by no code here).</summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class StringTableAttribute : Attribute
{
    public string Language { get; set; }
    public string Body { get; set; }
    public string Caption { get; set; }
    public string OK { get; set; }
    public string Cancel { get; set; }
    public string Yes { get; set; }
    public string No { get; set; }
}

/// <summary>The add-in's icon file (read by no code here).</summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class AssemblyIconFileAttribute : Attribute
{
    public AssemblyIconFileAttribute(string path) { Path = path; }

    public string Path { get; }
}
