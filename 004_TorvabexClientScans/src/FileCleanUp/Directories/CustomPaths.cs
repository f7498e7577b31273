/*
 * Holds the outcome of deleting directories: each DeleteDirectoryResult pairs a path with the
 * exception raised for it, if any, and DeletePolicyDirectoriesResult tallies these results as they
 * are added.
 */
using Torvabex.Client.Scans.Helpers;
using System;
using System.Collections.Generic;

namespace Torvabex.Client.Scans.FileCleanUp.Directories
{
	[Serializable]
	public class DeleteDirectoryResult
	{
		public DeleteDirectoryResult() { }

		public DeleteDirectoryResult(string directoryPath, Exception ex)
		{
			DirectoryPath = directoryPath;
			Exception = ex;
			// A null exception leaves ErrorMessage empty rather than null.
			ErrorMessage = ex?.Message ?? string.Empty;
		}

		public string DirectoryPath { get; set; }

		public Exception Exception { get; set; }

		public string ErrorMessage { get; set; }
	}

	public class DeletePolicyDirectoriesResult
	{
		public List<DeleteDirectoryResult> Results;

		public List<DeleteDirectoryResult> Errors;

		public DeletePolicyDirectoriesResult()
		{
			Results = new List<DeleteDirectoryResult>();
			Errors = new List<DeleteDirectoryResult>();
		}

		public int NumberFilesFreed { get; set; }

		public int NumberFilesWithErrors { get; set; }

		/// <summary>
		/// Every result lands in Results, and one with an Exception also goes to Errors. Counts
		/// rise per result, not per file: three results with one failure give 2 freed and 1 with
		/// errors.
		/// </summary>
		public void AddResult(DeleteDirectoryResult result)
		{
			if(result.Exception != null)
			{
				NumberFilesWithErrors++;
				Errors.Add(result);
			}
			else
			{
				NumberFilesFreed++;
			}
			Results.Add(result);
		}
	}
}
