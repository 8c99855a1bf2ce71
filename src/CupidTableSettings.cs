using System;

/// <summary>
/// Startup gate (GET /table_settings): required app version, blocking error and warning texts.
/// </summary>
[Serializable]
public class CupidTableSettings
{
    public string version;
    public string error_msg;
    public string warning_msg;
}
