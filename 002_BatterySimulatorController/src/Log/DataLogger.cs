using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BatterySimulatorController.Log
{
    /// <summary>
    /// Appends readings to a CSV file under Logs beside the program, one row at a time: time,
    /// description, then the values. The file is opened by the first Log and closed by Dispose, so
    /// a Log after Dispose starts a new file.
    /// </summary>
    public class DataLogger : IDisposable
    {
        private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
        private StreamWriter writer;

        public async Task Log(string description, List<string> data, DateTime time)
        {
            await writeLock.WaitAsync();
            try
            {
                if (writer == null)
                {
                    string directory = Path.Combine(AppContext.BaseDirectory, "Logs");
                    Directory.CreateDirectory(directory);
                    writer = new StreamWriter(Path.Combine(directory, $"DataLog_{time:yyyyMMdd_HHmmss_fff}.csv"));
                }

                IEnumerable<string> fields = new[] { time.ToString("yyyy-MM-dd HH:mm:ss.fff"), description }.Concat(data);
                await writer.WriteLineAsync(string.Join(",", fields.Select(EscapeCsvField)));
                await writer.FlushAsync();
            }
            finally
            {
                writeLock.Release();
            }
        }

        /// <summary>
        /// Values written with a decimal comma are quoted, so they stay one field.
        /// </summary>
        private static string EscapeCsvField(string field)
        {
            return field.Contains(',') || field.Contains('"') ? $"\"{field.Replace("\"", "\"\"")}\"" : field;
        }

        public void Dispose()
        {
            writeLock.Wait();
            try
            {
                writer?.Dispose();
                writer = null;
            }
            finally
            {
                writeLock.Release();
            }
        }
    }
}
