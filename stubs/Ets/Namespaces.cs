// STAND-IN for the ETS host SDK, not the real thing. The add-in's sources import these namespaces,
// but use nothing from them; each holds one internal placeholder so that the namespace exists.

namespace Knx.Ets.Sdk
{
    /// <summary>Placeholder that makes the namespace exist (imported by the add-in, nothing used from it).</summary>
    internal static class NamespacePlaceholder { }
}

namespace Knx.Ets.Sdk.Api
{
    /// <summary>Placeholder that makes the namespace exist (imported by the add-in, nothing used from it).</summary>
    internal static class NamespacePlaceholder { }
}

namespace Knx.Ets.Common.Types
{
    /// <summary>Placeholder that makes the namespace exist (imported by the add-in, nothing used from it).</summary>
    internal static class NamespacePlaceholder { }
}
