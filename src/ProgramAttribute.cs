using System;

/// <summary>
/// Marks a page class with its program ID in SYS_PGM; ProjBasePage reads it into Ap_ProgramId.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
public class ProgramAttribute : Attribute
{
    public ProgramAttribute(string programId)
    {
        ProgramId = programId;
    }

    public string ProgramId { get; private set; }
}
