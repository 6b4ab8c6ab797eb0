/*
 * Shared test plumbing. Bridge loads the built Program.dll for reflection and launches it as a
 * child dotnet process. RunningProgram gathers that process's output lines and error text from
 * event handlers running on other threads. HostFile writes the tab-separated file that
 * STUB_HOST_FILE points the program at, and FakePlayer keeps a process of a chosen name alive.
 * Test parallelization is turned off for the whole assembly.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests;

/// <summary>Starts the program as the overlay does, and reaches its private rules by reflection.</summary>
internal static class Bridge
{
    /// <summary>
    /// The assembly is loaded once from the test output folder, and Call and TypeOf resolve every
    /// name against it. GetType throws at first use if no Program type exists.
    /// </summary>
    private static readonly Type ProgramType = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Program.dll"))
        .GetType("Program", throwOnError: true)!;

    public static Type TypeOf(string name) => ProgramType.Assembly.GetType(name, throwOnError: true)!;

    public static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    /// <summary>
    /// Calls a non-public static method of Program, or "Type.Method" of another class of the program;
    /// out arguments come back in args.
    /// </summary>
    public static object? Call(string method, params object?[] args)
    {
        // Only the part before the first dot names the type and only the last part names the
        // method, so "QrcParser.Parse" resolves to QrcParser's static Parse.
        var type = method.Contains('.') ? TypeOf(method.Split('.')[0]) : ProgramType;
        method = method.Split('.')[^1];
        // Overloads are told apart only by parameter count, and Single throws when no static
        // method, or more than one, matches.
        var candidates = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
            .Where(info => info.Name == method && info.GetParameters().Length == args.Length)
            .ToArray();
        try
        {
            // Reflection writes out and ref results back into args, which is how the caller reads
            // them after the call.
            return candidates.Single().Invoke(null, args);
        }
        catch (TargetInvocationException exception) when (exception.InnerException is not null)
        {
            // Unwrapping lets a test match on the program's own exception type instead of
            // TargetInvocationException.
            throw exception.InnerException;
        }
    }

    /// <summary>Runs a one-shot mode to its end, with standard input closed.</summary>
    public static (int ExitCode, string Output, string Error) Run(IDictionary<string, string?> environment, params string[] args)
    {
        using var running = Start(environment, args);
        running.CloseInput();
        Assert.True(running.Process.WaitForExit(30_000), "the program did not end");
        // The second, untimed wait also lets the output and error handlers finish, so Lines and
        // Error are complete.
        running.Process.WaitForExit();
        return (running.Process.ExitCode, string.Join("\n", running.Lines), running.Error);
    }

    public static JsonElement RunJson(IDictionary<string, string?> environment, params string[] args)
    {
        var (exitCode, output, error) = Run(environment, args);
        // The error text becomes the failure message, and the whole of the output must parse as
        // one JSON document.
        Assert.True(exitCode == 0, error);
        return JsonDocument.Parse(output).RootElement;
    }

    public static RunningProgram Start(IDictionary<string, string?> environment, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Program.dll"));
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        // The inherited value is removed first, so a test that passes no host file never picks one
        // up from the outer environment.
        start.Environment.Remove("STUB_HOST_FILE");
        foreach (var (name, value) in environment)
        {
            start.Environment[name] = value;
        }

        return new RunningProgram(Process.Start(start)!);
    }
}

internal sealed class RunningProgram : IDisposable
{
    private readonly BlockingCollection<string> pending = new();
    private readonly System.Text.StringBuilder error = new();

    public RunningProgram(Process process)
    {
        Process = process;
        // Each output line goes two places: Lines keeps all of them, and pending is drained by
        // Next and NextWhere.
        process.OutputDataReceived += (_, line) =>
        {
            // A null line marks the end of the output stream, and completing the collection then
            // makes a waiting Next fail at once instead of waiting out its timeout.
            if (line.Data is null) pending.CompleteAdding();
            else { Lines.Enqueue(line.Data); pending.Add(line.Data); }
        };
        process.ErrorDataReceived += (_, line) =>
        {
            // This handler runs on another thread, so the builder is locked here and in Error.
            lock (error) error.AppendLine(line.Data);
        };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public Process Process { get; }

    public ConcurrentQueue<string> Lines { get; } = new();

    public string Error
    {
        get { lock (error) return error.ToString(); }
    }

    public void CloseInput() => Process.StandardInput.Close();

    /// <summary>The next stdout line as JSON, within the time given.</summary>
    public JsonElement Next(int timeoutMs = 5000)
    {
        Assert.True(pending.TryTake(out var line, timeoutMs), "no line in time; stderr: " + Error);
        return JsonDocument.Parse(line!).RootElement;
    }

    /// <summary>Reads lines until one satisfies the condition.</summary>
    public JsonElement NextWhere(Func<JsonElement, bool> condition, int timeoutMs = 8000)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            // The budget is recomputed each round, so skipped lines count against the single
            // timeout instead of each getting a fresh one.
            int left = timeoutMs - (int)watch.ElapsedMilliseconds;
            Assert.True(left > 0, "no matching line in time; stderr: " + Error);
            var line = Next(left);
            if (condition(line)) return line;
        }
    }

    public void Dispose()
    {
        if (!Process.HasExited) Process.Kill(entireProcessTree: true);
        Process.Dispose();
    }
}

/// <summary>A host file for the stand-ins, rewritten whole on every change.</summary>
internal sealed class HostFile : IDisposable
{
    public HostFile()
    {
        Folder = Directory.CreateTempSubdirectory("program-tests-").FullName;
        Path = System.IO.Path.Combine(Folder, "host.txt");
        // An empty file is written at once, so the path exists before the first Write.
        Write();
    }

    public string Folder { get; }

    public string Path { get; }

    public Dictionary<string, string?> Environment => new() { ["STUB_HOST_FILE"] = Path };

    /// <summary>Writes the lines (fields joined by TAB); the write time is the stand-ins' update time.</summary>
    public void Write(params string[][] lines)
    {
        string temporary = Path + ".new";
        File.WriteAllLines(temporary, lines.Select(fields => string.Join('\t', fields)));
        // The lines are written to a side file that is then moved over the path, so a reader never
        // sees a half-written file.
        File.Move(temporary, Path, overwrite: true);
    }

    public void Dispose()
    {
        // An IOException while deleting is ignored, so cleanup never fails a test.
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}

/// <summary>A running process with a player's name (a copy of the system's sleep), for the window lines.</summary>
internal sealed class FakePlayer : IDisposable
{
    private readonly Process process;
    private bool disposed;

    public FakePlayer(string name, string folder)
    {
        string path = System.IO.Path.Combine(folder, name);
        // Running a copy of sleep under the given name gives a process with that name, which lasts
        // 300 s unless it is disposed first.
        File.Copy("/bin/sleep", path, overwrite: true);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        process = Process.Start(path, "300");
    }

    public int Id => process.Id;

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
        process.Dispose();
    }
}
