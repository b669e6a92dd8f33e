/*
 * Runs real Python code through PythonExecutionService, using the first python3 found on PATH.
 * Inputs go in as a dictionary and each named output comes back as a JsonElement. Python errors,
 * exit codes, timeouts and a missing interpreter come back as Success false with an ErrorMessage,
 * not as exceptions.
 */
using System.Text.Json;
using PelviZo.Core.Document;
using PelviZo.Core.Services;

namespace PelviZo.Core.Tests;

public class PythonExecutionTests
{
    private static PythonExecutionService Service()
    {
        var svc = new PythonExecutionService();
        // Splits PATH on ':' and takes the first directory holding a python3 file. First throws
        // when no directory has one, so the tests fail on such a machine.
        svc.SetPythonPath((Environment.GetEnvironmentVariable("PATH") ?? "").Split(':')
            .Select(d => Path.Combine(d, "python3")).First(File.Exists));
        return svc;
    }

    [Fact]
    public async Task PythonRegionCodeRunsWithInputsAndGivesItsOutputs()
    {
        var settings = new PythonCodeSettings
        {
            PythonCode = "area = b * h\ntwice = [x * 2 for x in xs]\nlabel = \"ok\"\nprint('log line')",
            InputVariables = ["b", "h", "xs"],
            OutputVariables = ["area", "twice", "label", "missing"],
        };
        var inputs = new Dictionary<string, object> { ["b"] = 2.0, ["h"] = 3.5, ["xs"] = new[] { 1.0, 2.0 } };

        // Only the code, the inputs and the output names are passed. The settings' InputVariables
        // list is not passed on.
        var r = await Service().ExecuteAsync(settings.PythonCode, inputs, settings.OutputVariables);

        Assert.True(r.Success, r.ErrorMessage);
        Assert.Equal(7.0, ((JsonElement)r.OutputValues["area"]).GetDouble());
        Assert.Equal([2.0, 4.0], ((JsonElement)r.OutputValues["twice"]).EnumerateArray().Select(e => e.GetDouble()));
        Assert.Equal("ok", ((JsonElement)r.OutputValues["label"]).GetString());
        // An output the code never assigns still comes back, as a JSON null.
        Assert.Equal(JsonValueKind.Null, ((JsonElement)r.OutputValues["missing"]).ValueKind);
        Assert.StartsWith("log line", r.Stdout);

        // The code's own names are seen inside its generators and functions.
        var own = await Service().ExecuteAsync("k = 2\ns = sum(x * k for x in v)\ndef f(): return s + k\nt = f()", new() { ["v"] = new[] { 1.5, 2.5 } }, ["s", "t"]);
        Assert.True(own.Success, own.ErrorMessage);
        Assert.Equal((8.0, 10.0), (((JsonElement)own.OutputValues["s"]).GetDouble(), ((JsonElement)own.OutputValues["t"]).GetDouble()));
    }

    [Fact]
    public async Task PythonErrorsExitsTimeoutsAndAMissingPythonGiveMessages()
    {
        var svc = Service();
        var error = await svc.ExecuteAsync("y = 1 / 0", new(), ["y"]);
        Assert.False(error.Success);
        // The message is the exception's own text, without the exception type.
        Assert.Equal("division by zero", error.ErrorMessage);

        var exit = await svc.ExecuteAsync("raise SystemExit(3)", new(), []);
        Assert.Equal((false, "Python exit code: 3"), (exit.Success, exit.ErrorMessage));

        // The timeout is in milliseconds. A one-second limit stops the ten-second sleep and gives
        // a fixed message.
        var slow = await svc.ExecuteAsync("import time\ntime.sleep(10)", new(), [], timeout: 1000);
        Assert.Equal((false, "Python 실행 시간 초과 (1초)"), (slow.Success, slow.ErrorMessage));

        var none = new PythonExecutionService();
        none.SetPythonPath("/nonexistent/python3");
        var missing = await none.ExecuteAsync("x = 1", new(), ["x"]);
        // A path to no file gives a fixed message instead of an exception.
        Assert.Equal((false, "Python 실행 파일을 찾을 수 없습니다."), (missing.Success, missing.ErrorMessage));
    }
}
