/*
 * Runs a Python snippet in a child interpreter and returns named variables from it. ExecuteAsync
 * resolves the interpreter through DetectPythonPath, which caches the first working path in
 * _pythonPath, then wraps the snippet with BuildWrapperScript, writes it to a temporary .py file
 * and starts the interpreter on that file. Input variables travel as one JSON line on stdin, and
 * the wrapper prints the requested variables as JSON on its last stdout line, which ParseOutput
 * turns into a PythonExecutionResult. A missing interpreter, a timeout, a nonzero exit or an error
 * reported by the wrapper comes back as a result with Success false, while caller cancellation
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PelviZo.Core.Services;

/// <summary>
/// Python 서브프로세스 실행 결과
/// </summary>
public class PythonExecutionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Filled by ParseOutput with one entry per key of the wrapper's JSON, each value a
    /// JsonElement; every failure result leaves it empty.
    /// </summary>
    public Dictionary<string, object> OutputValues { get; set; } = new();
    /// <summary>
    /// Stdout and Stderr are set only once the interpreter has exited, both on success and on a
    /// nonzero exit code; a timeout leaves them empty.
    /// </summary>
    public string Stdout { get; set; } = "";
    public string Stderr { get; set; } = "";
}

/// <summary>
/// Python 코드를 서브프로세스로 실행하는 서비스
/// stdin으로 JSON 입력, stdout으로 JSON 출력
/// </summary>
public class PythonExecutionService
{
    /// <summary>
    /// Empty means no interpreter has been chosen yet; SetPythonPath or a successful
    /// DetectPythonPath fills it, and later calls reuse it.
    /// </summary>
    private string _pythonPath = "";

    /// <summary>
    /// Python 인터프리터 경로를 명시적으로 설정
    /// </summary>
    public void SetPythonPath(string path) => _pythonPath = path;

    /// <summary>
    /// 현재 설정된 Python 경로
    /// </summary>
    public string PythonPath => _pythonPath;

    /// <summary>
    /// Python 실행 파일 경로를 자동 감지
    /// </summary>
    public string? DetectPythonPath()
    {
        // 이미 설정된 경로가 있으면 사용
        if (!string.IsNullOrEmpty(_pythonPath) && File.Exists(_pythonPath))
            return _pythonPath;

        // 일반적인 경로들 확인
        var candidates = new[]
        {
            @"D:\Work\Python312\python.exe",
            @"C:\Python312\python.exe",
            @"C:\Python311\python.exe",
            @"C:\Python310\python.exe",
        };

        // The first fixed location that exists wins and is cached, so later calls skip the PATH
        // search.
        foreach (var path in candidates)
        {
            if (File.Exists(path))
            {
                _pythonPath = path;
                return path;
            }
        }

        // PATH에서 python 찾기
        try
        {
            // Falls back to the Windows "where" command, which prints every match on PATH, one per
            // line.
            var psi = new ProcessStartInfo
            {
                FileName = "where",
                Arguments = "python",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var whereProcess = Process.Start(psi);
            if (whereProcess != null)
            {
                string output = whereProcess.StandardOutput.ReadToEnd().Trim();
                whereProcess.WaitForExit(5000);
                if (!string.IsNullOrEmpty(output))
                {
                    // Only the first match is used; Trim drops the carriage return that Split on
                    // '\n' leaves at the end of each Windows output line, which would otherwise
                    // make File.Exists fail.
                    var firstLine = output.Split('\n')[0].Trim();
                    if (File.Exists(firstLine))
                    {
                        _pythonPath = firstLine;
                        return firstLine;
                    }
                }
            }
        }
        catch { }

        // Any failure of the PATH search, including an exception from starting "where", ends here
        // with null and leaves _pythonPath unchanged.
        return null;
    }

    /// <summary>
    /// Python 사용 가능 여부 확인
    /// </summary>
    public bool IsPythonAvailable()
    {
        // Detection runs only when no path is set; a set path whose file is gone is not replaced
        // here, so the method then returns false.
        if (string.IsNullOrEmpty(_pythonPath))
            DetectPythonPath();

        return !string.IsNullOrEmpty(_pythonPath) && File.Exists(_pythonPath);
    }

    /// <summary>
    /// Python 코드를 서브프로세스로 실행
    /// </summary>
    /// <param name="code">실행할 Python 코드</param>
    /// <param name="inputVariables">입력 변수 (name -> value JSON 호환 객체)</param>
    /// <param name="outputVariableNames">출력할 변수 이름 목록</param>
    /// <param name="timeout">타임아웃 (ms)</param>
    public async Task<PythonExecutionResult> ExecuteAsync(
        string code,
        Dictionary<string, object> inputVariables,
        List<string> outputVariableNames,
        int timeout = 30000,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(_pythonPath))
            DetectPythonPath();

        // Checked again because detection may find nothing, and a path given through SetPythonPath
        // may point to a missing file.
        if (string.IsNullOrEmpty(_pythonPath) || !File.Exists(_pythonPath))
        {
            return new PythonExecutionResult
            {
                Success = false,
                ErrorMessage = "Python 실행 파일을 찾을 수 없습니다."
            };
        }

        // Python 코드 래핑: 사용자 코드를 실행하고 JSON 결과 출력
        var outputNamesStr = "[" + string.Join(", ", outputVariableNames.Select(n => System.Text.Json.JsonSerializer.Serialize(n))) + "]";
        // Doubling backslashes and escaping double quotes lets the snippet sit inside the
        // wrapper's triple-quoted Python string literal and come back unchanged when Python reads
        // it; an unescaped run of quotes in the snippet would end the literal early.
        var escapedCode = code.Replace("\\", "\\\\").Replace("\"", "\\\"");

        // Each output name was JSON-encoded, so the names a and b become the text ["a", "b"],
        // which is also a valid Python list literal for the wrapper's output loop.
        var wrapperCode = BuildWrapperScript(escapedCode, outputNamesStr);
        // Serialized without indentation, so the whole input is one line, which is all the
        // wrapper's single readline call takes in.
        string inputJson = System.Text.Json.JsonSerializer.Serialize(inputVariables);

        // 임시 파일로 실행 (코드가 길 수 있으므로)
        var tempScript = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".py");
        try
        {
            // The script goes into a uniquely named temporary file instead of the command line;
            // the finally block deletes it however the run ends.
            await File.WriteAllTextAsync(tempScript, wrapperCode, Encoding.UTF8, cancellationToken);

            var psi = new ProcessStartInfo
            {
                FileName = _pythonPath,
                Arguments = $"\"{tempScript}\"",
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            using var process = new Process { StartInfo = psi };
            process.Start();

            // 입력 전송
            await process.StandardInput.WriteLineAsync(inputJson);
            // Closing stdin after the single line signals end of input, so the child's readline
            // never waits for more.
            process.StandardInput.Close();

            // Both streams are read concurrently from the start, before waiting for exit, so the
            // child cannot stall on a full pipe buffer while this method waits for it to end.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();

            // Waits for the exit, the timeout or the caller's cancellation; a cancelled run is ended
            // and throws, a timed-out one is ended and reported
            using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // One token carries both limits, the caller's cancellation and the timeout; with the
            // default 30000 the wait is cancelled after 30 seconds.
            waitCts.CancelAfter(timeout);
            try { await process.WaitForExitAsync(waitCts.Token); }
            catch (OperationCanceledException)
            {
                // Ends the whole process tree so no child process outlives the run; any error from
                // Kill is ignored.
                try { process.Kill(entireProcessTree: true); } catch { }
                // Tells the two causes apart: if the caller cancelled, this throws
                // OperationCanceledException; otherwise the timeout ran out and the result below
                // reports timeout / 1000 as whole seconds, so 1500 shows as 1.
                cancellationToken.ThrowIfCancellationRequested();
                return new PythonExecutionResult
                {
                    Success = false,
                    ErrorMessage = $"Python 실행 시간 초과 ({timeout / 1000}초)"
                };
            }

            var stdout = await stdoutTask;
            var stderr = await stderrTask;

            // A snippet's own exception does not land here, because the wrapper catches it, prints
            // an __error__ object and exits with 0; a nonzero code comes from failures outside
            // those handlers, and stderr, when present, becomes the message.
            if (process.ExitCode != 0)
            {
                return new PythonExecutionResult
                {
                    Success = false,
                    Stdout = stdout,
                    Stderr = stderr,
                    ErrorMessage = !string.IsNullOrEmpty(stderr) ? stderr.Trim() : $"Python exit code: {process.ExitCode}"
                };
            }

            // Exit code 0 can still carry an error, which ParseOutput detects through the
            // __error__ key.
            var result = ParseOutput(stdout);
            result.Stdout = stdout;
            result.Stderr = stderr;
            return result;
        }
        finally
        {
            try { File.Delete(tempScript); } catch { }
        }
    }

    /// <summary>
    /// Builds the Python text the child runs; braces are doubled because this is an interpolated C#
    /// string, so {{}} reaches Python as {}. The snippet runs through exec in one globals
    /// dictionary holding builtins, math, np and numpy when importable, and the input variables,
    /// where JSON lists become numpy arrays if numpy is present.
    /// </summary>
    private string BuildWrapperScript(string userCode, string outputNamesStr)
    {
        // In the output loop a missing or None name gives null, numpy arrays become lists, numpy
        // integers become ints, numpy floats and plain ints and floats become floats, lists and
        // dicts pass through, and anything else becomes its str text.
        return $@"
import sys, json

try:
    import numpy as np
    _has_numpy = True
except ImportError:
    np = None
    _has_numpy = False

# stdin에서 입력 변수 읽기
_input_line = sys.stdin.readline()
_input = json.loads(_input_line) if _input_line.strip() else {{}}

# Input variables, joined to the globals below
_locals = {{}}
for _k, _v in _input.items():
    if isinstance(_v, list) and _has_numpy:
        _locals[_k] = np.array(_v)
    else:
        _locals[_k] = _v

# 사용자 코드 실행
_globals = {{'__builtins__': __builtins__}}
if _has_numpy:
    _globals['np'] = np
    _globals['numpy'] = np
_globals['math'] = __import__('math')
# One namespace, so the code's functions and generators see its own names
_globals.update(_locals)

try:
    exec(""""""{userCode}"""""", _globals)
except Exception as _e:
    import traceback
    print(json.dumps({{'__error__': str(_e), '__traceback__': traceback.format_exc()}}))
    sys.exit(0)

# 출력 변수 수집
_output = {{}}
for _name in {outputNamesStr}:
    _val = _globals.get(_name)
    if _val is None:
        _output[_name] = None
    elif _has_numpy and isinstance(_val, np.ndarray):
        _output[_name] = _val.tolist()
    elif _has_numpy and isinstance(_val, (np.integer,)):
        _output[_name] = int(_val)
    elif _has_numpy and isinstance(_val, (np.floating,)):
        _output[_name] = float(_val)
    elif isinstance(_val, (int, float)):
        _output[_name] = float(_val)
    elif isinstance(_val, list):
        _output[_name] = _val
    elif isinstance(_val, dict):
        _output[_name] = _val
    else:
        _output[_name] = str(_val)

try:
    print(json.dumps(_output, default=lambda _o: _o.tolist() if hasattr(_o, 'tolist') else json.JSONEncoder().default(_o)))
except Exception as _e:
    print(json.dumps({{'__error__': f'JSON serialization failed: {{_e}}'}}))
    sys.exit(0)
";
    }

    private PythonExecutionResult ParseOutput(string stdout)
    {
        // 마지막 줄의 JSON 파싱
        var lines = stdout.Trim().Split('\n');
        // Only the last stdout line is taken as the result, so lines the snippet prints itself
        // come earlier and are ignored here, though they remain in Stdout.
        var lastLine = lines.Length > 0 ? lines[^1].Trim() : "";

        if (string.IsNullOrEmpty(lastLine))
        {
            return new PythonExecutionResult
            {
                Success = false,
                ErrorMessage = "Python 출력이 비어있습니다."
            };
        }

        try
        {
            // A last line that is not valid JSON for a dictionary raises JsonException, caught
            // below and reported together with that line's text.
            var doc = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(lastLine);
            if (doc == null)
                return new PythonExecutionResult { Success = false, ErrorMessage = "JSON 파싱 실패" };
            // The wrapper reports an exception in the user code as {"__error__": message}.
            if (doc.TryGetValue("__error__", out var error))
                return new PythonExecutionResult { Success = false, ErrorMessage = error.GetString() };

            var result = new PythonExecutionResult { Success = true };
            foreach (var kvp in doc)
            {
                // Values stay JsonElement for callers to convert; a plain Python int 3 arrives as
                // the number 3.0 because the wrapper turns ints into floats.
                result.OutputValues[kvp.Key] = kvp.Value;
            }
            return result;
        }
        catch (System.Text.Json.JsonException ex)
        {
            return new PythonExecutionResult
            {
                Success = false,
                ErrorMessage = $"JSON 파싱 오류: {ex.Message}\nOutput: {lastLine}"
            };
        }
    }
}
