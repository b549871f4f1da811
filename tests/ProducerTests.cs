/*
 * Runs a producer program end to end: each test starts it with positional arguments in its own
 * temporary directory, then checks the console text, exit code and the tab-separated records in
 * outbox.log. Run starts the process, waits for it and parses the log through Records. The
 * file-sending modes need WriteSettings first, because it creates the settings file and the raw
 * data folder holding the file to copy. The last test calls TorrovioProducer directly in this
 * process instead, after pointing the current directory at the temp directory so the log lands
 * where Records reads it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SolviVik;
using Xunit;

// Each run starts the built program as its own process (Worker keeps its settings in static fields)
// in a fresh working directory, and reads its console and the stand-in's outbox.log.
// A record's fields: mode, call, key, file path, file size, message.
public class ProducerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh directory, which
    /// Dispose removes recursively.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("producer").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    void WriteSettings(string data_folder)
    {
        // file_path is relative, so it resolves against the program's working directory; passing
        // "missing" names a folder that is never created.
        File.WriteAllText(Path.Combine(dir, "server_conf.ini"), "[logger]\nfile_path=" + data_folder + "\n");
        Directory.CreateDirectory(Path.Combine(dir, "raw"));
        // Five bytes, which is why file records carry size "5" and the copy shows up as a1.txt.
        File.WriteAllText(Path.Combine(dir, "raw", "a.txt"), "hello");
    }

    string[][] Records()
    {
        string log = Path.Combine(dir, "outbox.log");
        // No log means nothing was sent, so an empty array is returned and Assert.Empty passes.
        // Fields are then read by index, from 0 for mode to 5 for message.
        return File.Exists(log) ? File.ReadAllLines(log).Select(l => l.Split('\t')).ToArray() : new string[0][];
    }

    (string output, int exit, string[][] records) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TestProducer.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        // The output is read to the end before WaitForExit so the child cannot block on a full
        // stdout pipe.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (output, process.ExitCode, Records());
    }

    [Fact]
    public void Json_sends_a_generated_message_each_round()
    {
        var (output, exit, records) = Run("2", "0", "1", "8", "10", "0");
        Assert.Equal(0, exit);
        Assert.Contains("get_version: torrovio_producer", output);
        // A first argument of 2 with a third of 1 gives two records, and the seed counts them as
        // /1 and /2.
        Assert.Equal(2, records.Length);
        Assert.All(records, r => Assert.Equal(new[] { "test", "send_msg", "TestProducer_C#" }, r.Take(3)));
        // The eight X characters match the fourth argument, 8; with 0 in that place nothing is
        // sent.
        Assert.Matches("\"seed\" : \"\\d+/1\", \"message\" : \"XXXXXXXX\"", records[0][5]);
        Assert.Matches("\"seed\" : \"\\d+/2\"", records[1][5]);
    }

    [Fact]
    public void Threads_run_their_rounds_and_log_slow_rounds()
    {
        var (output, _, records) = Run("2", "0", "2", "8", "0", "0");
        // A first and third argument of 2 each give 2 × 2 = 4 records from two distinct thread
        // ids.
        Assert.Equal(4, records.Length);
        Assert.Equal(2, records.Select(r => Regex.Match(r[5], "\"thread_id\" : (\\d+)").Groups[1].Value).Distinct().Count());
        Assert.Equal(4, Regex.Matches(output, @"\(\d+\) rnds: [12], ret: 0, elapsed: \d+").Count);
    }

    [Fact]
    public void Ts_msg_sends_the_message_keyed_by_the_device_id()
    {
        var (_, _, records) = Run("1", "0", "1", "8", "10", "3");
        Assert.Equal("send_ts_msg", Assert.Single(records)[1]);
        Assert.Equal("TestProducer_C#", records[0][2]);
        Assert.Contains("\"seed\"", records[0][5]);
    }

    [Fact]
    public void A_topic_selects_live_mode()
    {
        var (output, _, records) = Run("1", "0", "1", "8", "10", "0", "false", "mytopic");
        Assert.Contains("is_test: False", output);
        Assert.Equal("live", Assert.Single(records)[0]);
    }

    [Fact]
    public void Destroy_ends_the_library_after_the_threads()
    {
        var (output, exit, records) = Run("1", "0", "1", "8", "10", "0", "true");
        Assert.Equal(0, exit);
        Assert.Single(records);
        Assert.EndsWith("destroy, ret: 0", output.TrimEnd());
    }

    [Fact]
    public void Size_zero_sends_nothing_and_logs_each_failed_round()
    {
        var (output, _, records) = Run("2", "0", "1", "0", "10", "0");
        Assert.Empty(records);
        Assert.Equal(2, Regex.Matches(output, @"rnds: [12], ret: [1-9]").Count);
    }

    [Fact]
    public void File_copies_the_first_data_file_and_sends_the_copy()
    {
        WriteSettings("raw");
        var (output, _, records) = Run("1", "0", "1", "8", "10", "1");
        Assert.DoesNotContain("Exception", output);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(dir, "raw", "a1.txt")));
        // Skip(1) drops the mode field, and the message field is empty for send_file.
        Assert.Equal(new[] { "send_file", "TestProducer_C#", Path.Combine(dir, "raw", "a1.txt"), "5", "" }, Assert.Single(records).Skip(1));
        // threads share the data folder: no round fails and each sends a whole copy
        (output, _, records) = Run("5", "0", "8", "8", "1000", "1");
        Assert.DoesNotContain("Exception", output);
        // 41 is the 1 record left from the first run plus 5 × 8 = 40 from this one.
        Assert.Equal(41, records.Length);
        Assert.All(records, r => Assert.Equal("5", r[4]));
    }

    [Fact]
    public void Ts_data_sends_the_copy_with_the_message()
    {
        WriteSettings("raw");
        var (_, _, records) = Run("1", "0", "1", "8", "10", "2");
        Assert.Equal(new[] { "send_ts_data", "TestProducer_C#", Path.Combine(dir, "raw", "a1.txt"), "5" }, Assert.Single(records).Skip(1).Take(4));
        Assert.Contains("\"message\" : \"XXXXXXXX\"", records[0][5]);
    }

    [Fact]
    public void A_missing_data_folder_is_reported_and_nothing_is_sent()
    {
        WriteSettings("missing");
        var (output, exit, records) = Run("1", "0", "1", "8", "10", "1", "true");
        Assert.Contains("could not be accessed", output);
        Assert.Empty(records);
        Assert.Contains("destroy, ret: 0", output);
    }

    [Fact]
    public void Send_m2m_data_delivers_the_file_and_data()
    {
        string file = Path.Combine(dir, "m2m.bin");
        File.WriteAllText(file, "12345678");
        // The current directory is changed for this whole test process, so outbox.log is written
        // into dir and Records can find it.
        Directory.SetCurrentDirectory(dir);
        Assert.Equal(0, TorrovioProducer.initialize(true));
        Assert.Equal(0, TorrovioProducer.set_deviceid("device"));
        Assert.Equal(0, TorrovioProducer.send_m2m_data(file, "m2m"));
        Assert.Equal(0, TorrovioProducer.destroy());
        Assert.Equal(new[] { "test", "send_m2m_data", "device", file, "8", "m2m" }, Assert.Single(Records()));
    }
}
