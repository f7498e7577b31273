/*
 * Reads a URL's body as a string, pulls one top-level property out of a JSON string, runs a
 * callback on the WPF UI thread, and turns a WindowPosition into a pair of screen coordinates. The
 * helpers share no state and can be called in any order. GetContent, GetProperty and
 * SetWindowPosition catch their own failures and return an empty string or null. InvokeOnUIThread
 * passes exceptions back to the caller.
 */
using Agent.Services;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace Elsavex.UserAgent.Extensions;

public static class WindowExtension
{
    /// <summary>
    /// Blocks the calling thread until the request finishes. Any network error, non-success status
    /// or read failure comes back as an empty string, not an exception.
    /// </summary>
    public static string GetContent(string url)
    {
        try
        {
            string? returnContent = string.Empty;

            using (var httpClient = new HttpClient())
            {
                // Wait() rethrows a failure from the async body wrapped in an AggregateException,
                // which the outer catch turns into an empty string.
                Task.Run(async () =>
                {
                    HttpResponseMessage response = await httpClient.GetAsync(url);

                    response.EnsureSuccessStatusCode();

                    string? content = await response.Content.ReadAsStringAsync();
                    // The lambda writes to the captured local, so the value is only read after
                    // Wait() returns.
                    returnContent = content;
                }).Wait();

            }

            // The client is disposed before returning, so each call opens and closes its own
            // HttpClient.
            return returnContent;
        }
        catch (Exception)
        {
            return string.Empty;
        }

    }

    /// <summary>
    /// Returns an empty string for a missing key, invalid JSON, or a root that is not an object. In
    /// that last case TryGetProperty throws and the catch handles it.
    /// </summary>
    public static string GetProperty(this string json, string key)
    {
        try
        {
            using var jsonDocument = JsonDocument.Parse(json);
            var root = jsonDocument.RootElement;
            if (root.TryGetProperty(key, out var property))
            {
                // For a JSON string value ToString gives the text without quotes; for other kinds
                // it gives the raw JSON. For example, {"a":"x"} gives x and {"n":5} gives 5.
                return property.ToString();
            }

        }
        catch (Exception)
        {
            return string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Dispatcher.Invoke runs the callback synchronously, so it has finished when true is returned.
    /// The method never returns false: any exception is rethrown to the caller.
    /// </summary>
    public static bool InvokeOnUIThread(Action callback)
    {
        try
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                callback();
            });
            return true;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Returns [left, top] for a window of the given size inside the work area. For a 1920x1040
    /// work area and an 800x600 window, Center gives [560, 220] and BottomRight gives [1120, 440].
    /// A null position or an unlisted value falls back to centering.
    /// </summary>
    public static List<double>? SetWindowPosition(double width, double height, WindowPosition? position)
    {
        try
        {
            var values = new List<double>();
            if (position.HasValue)
            {
                switch (position.Value)
                {
                    case WindowPosition.Center:
                        values.Add((SystemParameters.WorkArea.Width - width) / 2);
                        values.Add((SystemParameters.WorkArea.Height - height) / 2);
                        break;
                    case WindowPosition.TopLeft:
                        values.Add(0);
                        values.Add(0);
                        break;
                    case WindowPosition.TopRight:
                        values.Add((SystemParameters.WorkArea.Width - width));
                        values.Add(0);
                        break;
                    case WindowPosition.TopCenter:
                        values.Add((SystemParameters.WorkArea.Width - width) / 2);
                        values.Add(0);
                        break;
                    case WindowPosition.BottomLeft:
                        values.Add(0);
                        values.Add((SystemParameters.WorkArea.Height - height));
                        break;
                    case WindowPosition.BottomRight:
                        values.Add(SystemParameters.WorkArea.Width - width);
                        values.Add(SystemParameters.WorkArea.Height - height);
                        break;
                    case WindowPosition.BottomCenter:
                        values.Add((SystemParameters.WorkArea.Width - width) / 2);
                        values.Add((SystemParameters.WorkArea.Height - height));
                        break;
                    case WindowPosition.LeftCenter:
                        values.Add(0);
                        values.Add((SystemParameters.WorkArea.Height - height) / 2);
                        break;
                    case WindowPosition.RightCenter:
                        values.Add((SystemParameters.WorkArea.Width - width));
                        values.Add((SystemParameters.WorkArea.Height - height) / 2);
                        break;
                    default:
                        values.Add((SystemParameters.WorkArea.Width - width) / 2);
                        values.Add((SystemParameters.WorkArea.Height - height) / 2);
                        break;
                }
            }
            else
            {
                values.Add((SystemParameters.WorkArea.Width - width) / 2);
                values.Add((SystemParameters.WorkArea.Height - height) / 2);
            }

            return values;
        }
        catch
        {
            // Any failure while reading SystemParameters yields null instead of a list.
            return null;
        }
    }
}
