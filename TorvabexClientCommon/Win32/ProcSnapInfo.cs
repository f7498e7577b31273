namespace Torvabex.Client.Common.Win32
{
    /// <summary>One process of a Toolhelp snapshot.</summary>
    public class ProcSnapInfo
    {
        private string _mainModuleFilePathName;

        public ProcSnapInfo(uint processId, uint parentProcessId, string exeFile)
        {
            ProcessID = processId;
            ParentProcessID = parentProcessId;
            ExeFile = exeFile;
        }

        public uint ProcessID { get; }
        public uint ParentProcessID { get; }

        /// <summary>The executable's file name, as the snapshot gives it.</summary>
        public string ExeFile { get; }

        /// <summary>Full path of the process image; the bare file name when the process cannot be opened.</summary>
        public string GetMainModuleFilePathName()
        {
            return _mainModuleFilePathName ??= ProcExplorer.QueryImagePath(ProcessID) ?? ExeFile;
        }
    }

    /// <summary>A process with its parent chain.</summary>
    public class ProcessTreeSnapInfo
    {
        public ProcessTreeSnapInfo(ProcSnapInfo processSnapshot, ProcessTreeSnapInfo parentProcessInfo)
        {
            ProcessSnapshot = processSnapshot;
            ParentProcessInfo = parentProcessInfo;
        }

        public ProcSnapInfo ProcessSnapshot { get; }

        /// <summary>The parent, null at the top of the chain.</summary>
        public ProcessTreeSnapInfo ParentProcessInfo { get; }
    }
}
