namespace Daltedor.Revit.UI;

/// <summary>
/// One running plugin release's banner text and the gate outcome it was built from.
/// </summary>
/// <param name="Gate">The gate outcome - which, if any, banner shows.</param>
/// <param name="Title">The banner's bold first line (empty for <see cref="VersionGate.Ok"/>).</param>
/// <param name="Body">A short status + instruction line (empty for <see cref="VersionGate.Ok"/>).</param>
/// <param name="UpgradeUrl">The Upgrade button's target.</param>
public sealed record VersionVerdict(
    VersionGate Gate = VersionGate.Ok,
    string Title = "",
    string Body = "",
    string UpgradeUrl = "");
