using System.Diagnostics.Tracing;

namespace MelraVik.Helpers
{
    /// <summary>
    /// The provider group that a TelemetryEventSource joins.
    /// </summary>
    public enum TelemetryGroup
    {
        WindowsCoreTelemetry,
        WinExtTelemetry
    }

    /// <summary>
    /// A self-describing event source whose events go to the provider group it is made for. The
    /// PartA_ values tag each event with its privacy classification.
    /// </summary>
    public class TelemetryEventSource : EventSource
    {
        private const string _groupTrait = "ETW_GROUP";
        private const string _windowsCoreTelemetryGroupId = "{39396d8a-b3d2-4f15-82ab-686a13c9abc4}";
        private const string _winExtTelemetryGroupId = "{2857499b-bb46-419e-ab4d-10f11b9a740d}";

        public enum PartA_PrivTags : long
        {
            ProductAndServicePerformance = 0x1,
            ProductAndServiceUsage = 0x2
        }

        public enum PartA_PrivacyProduct
        {
            Telvivia
        }

        public enum PartA_PrivacyDataCategory
        {
            ClientDiagnosticData
        }

        public TelemetryEventSource(string name, TelemetryGroup group)
            : base(name, EventSourceSettings.EtwSelfDescribingEventFormat, _groupTrait,
                   group == TelemetryGroup.WinExtTelemetry ? _winExtTelemetryGroupId : _windowsCoreTelemetryGroupId)
        {
        }
    }
}
