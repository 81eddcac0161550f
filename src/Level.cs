namespace Prideto.Diagnostics
{
    /// <summary>
    /// Severity of a collected signal, ordered from none to bad.
    /// </summary>
    internal enum Level { None = 0, Ok = 1, Warn = 2, Bad = 3 }
}
