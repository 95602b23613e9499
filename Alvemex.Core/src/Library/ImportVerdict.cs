namespace Alvemex.Core.Library;

/// <summary>How one import candidate resolved.</summary>
public enum ImportVerdict
{
    Imported,
    Duplicate,
    Rejected,
}
