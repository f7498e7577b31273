/*
 * Response envelope made of a success flag and optional error details. The generic form adds a
 * Data payload that only its constructor can set.
 */
using System.Dynamic;
using System.Text.Json.Serialization;

namespace Elsavex.Front.SDK.Model;

public class StandardErrorData
{
	public string? LocalErrorCode { get; set; }
	public string? Message { get; set; }
	public string? LocalErrorLocation { get; set; }
	public string? RemoteServiceName { get; set; }
	public string? RemoteErrorCode { get; set; }
	public string? RemoteErrorString { get; set; }
}

public class StandardResponse
{
	public StandardResponse()
	{ }

	public bool Succeeded { get; set; }

	public StandardErrorData? Error { get; set; }
}

public class StandardResponse<DATA> : StandardResponse
{
	/// <summary>
	/// Never sets Succeeded, so it stays false unless a caller assigns it.
	/// </summary>
	public StandardResponse(DATA? data, StandardErrorData? error = null)
	{
		this.Error = error;
		this.Data = data;
	}

	public DATA? Data { get; private set; }
}
