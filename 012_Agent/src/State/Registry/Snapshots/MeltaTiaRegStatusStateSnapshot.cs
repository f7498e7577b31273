/*
 * Builds itself from static state rather than from arguments, so constructing one always performs
 * the reads. MeltaTiaAgentRegStateSnapshot uses this constructor to fill its Current property.
 */
namespace Agent.State.Registry.Snapshots
{
    /// <summary>
    /// Copy of the scan flags and scan info held under MeltaTiaAgentRegState.Current.
    /// </summary>
    public class MeltaTiaRegStatusStateSnapshot
    {
        public MeltaTiaRegStatusStateSnapshot()
        {
            // Current is read once into a local, so all ten reads below go to the same status
            // object even if the static property is replaced in the meantime.
            var state = MeltaTiaAgentRegState.Current;

            this.AllScansActive = state.AllScansActive;
            this.SoftwareScanActive = state.SoftwareScanActive;
            this.HardwareScanActive = state.HardwareScanActive;
            this.SystemOptimizationScanActive = state.SystemOptimizationScanActive;
            this.NetworkScanActive = state.NetworkScanActive;
            this.PNPPScanActive = state.PNPPScanActive;
            this.DeceptorScanActive = state.DeceptorScanActive;
            this.AllScansInfo = state.AllScansInfo.GetSnapshot();
            this.SoftwareScanInfo = state.SoftwareScanInfo.GetSnapshot();
            this.DeceptorScanInfo = state.DeceptorScanInfo.GetSnapshot();

        }

        public bool AllScansActive { get; set; }

        public bool SoftwareScanActive { get; set; }

        public bool HardwareScanActive { get; set; }

        public bool SystemOptimizationScanActive { get; set; }

        public bool NetworkScanActive { get; set; }

        public bool PNPPScanActive { get; set; }

        public bool DeceptorScanActive { get; set; }

        /// <summary>
        /// The three scan-info copies have private setters, so only the constructor fills them,
        /// whereas the seven flags can be changed afterwards.
        /// </summary>
        public ScanInfoSnapshot AllScansInfo { get; private set; }

        public ScanInfoSnapshot SoftwareScanInfo { get; private set; }

        public ScanInfoSnapshot DeceptorScanInfo { get; private set; }

    }

}
