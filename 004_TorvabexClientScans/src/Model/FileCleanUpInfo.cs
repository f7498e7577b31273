/*
 * Holds the file count, total byte size and directory policies for one cleanup category, and can
 * be built from any other IFileCleanUpInfo.
 */
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Scans.FileCleanUp.Directories;
using Torvabex.Client.Scans.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torvabex.Client.Scans.Model
{
    [Serializable]
    public class FileCleanUpInfo : IFileCleanUpInfo
    {
        public FileCleanUpInfo() { }

        /// <summary>
        /// Instantiating from a model...should not be applying/piping 
        /// </summary>
        /// <param name="info"></param>
        public FileCleanUpInfo(IFileCleanUpInfo info)
        {
            // A null info throws NullReferenceException here, before any field is set.
            NumberCleanUpFiles = info.NumberCleanUpFiles;
            TotalFileSize = info.TotalFileSize;
            Policies = info.Policies.DeepCopy<List<IDirectoryCleanUpPolicy>>();
        }

        public int NumberCleanUpFiles { get; set; }
        public long TotalFileSize { get; set; }

        /// <summary>
        /// The list converter is given the concrete DirectoryCleanUpPolicy next to the interface
        /// because Newtonsoft.Json cannot create interface instances when it reads a list.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(ConcreteJsonListConverter<DirectoryCleanUpPolicy, IDirectoryCleanUpPolicy>))]
        public List<IDirectoryCleanUpPolicy> Policies { get; set; }
    }
}
