namespace SollaLin.Scanning;

/// <summary>One group of checks. ScanEngine runs each on its own thread, so a scanner keeps no state between runs.</summary>
public interface IScanner
{
    /// <summary>Shown in progress events and logs; its lower-case form is the id of the error finding when Run crashes.</summary>
    string Name { get; }

    IEnumerable<Finding> Run(ScanContext ctx);
}
