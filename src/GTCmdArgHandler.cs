/*
 * Parses command-line arguments into a key/value map and rebuilds them as "-key=value " text for
 * relaunching the application. Each argument is trimmed and stripped of leading '/' or '-'. It
 * then splits on its first '=', or on a single space when that gives exactly two words. Anything
 * else is a flag that maps to itself. A repeated key keeps its last value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NLog;

namespace GTSUpdater;

public class GTCmdArgHandler {
    private static readonly Logger Logger = LogManager.GetLogger(typeof(GTCmdArgHandler).ToString());
    private string[] _originalArgs;

    private readonly Dictionary<string, string> _args = new();

    public GTCmdArgHandler(IReadOnlyList<string> args) {
        _originalArgs = args.ToArray();
        Logger.Info("Started with arguments {0}", string.Join(" ", args));
        var prefixes = new[] {'/', '-'};
        var splitter = new[] {'='};
        foreach(var a in args) {
            try {
                var c = a.Trim().TrimStart(prefixes);

                if(c.Contains("=")) {
                    // Splitting into at most two parts keeps later '=' signs in the value:
                    // "/a=b=c" gives key "a" and value "b=c".
                    var nv = c.Split(splitter, 2);
                    _args[nv[0].Trim()] = nv[1].Trim();
                    continue;
                }

                var w = c.Split(' ');
                if(w.Length == 2) {
                    _args[w[0].Trim()] = w[1].Trim();
                    continue;
                }

                // A bare flag stores itself as its value, so "-v" is rebuilt as "-v=v".
                _args[c.Trim()] = c.Trim();
            } catch {
                Logger.Debug("Unknown format, ignoring command arg {0}", a);
                continue;
            }
        }
    }

    /// <summary>
    /// "gts:restartDelay" is left out of the rebuilt text. Each pair ends with a space, including
    /// the last.
    /// </summary>
    public string AsString() {
        var s = new StringBuilder(300);
        try {
            foreach(var arg in _args.Where(x => x.Key != null && !x.Key.Equals("gts:restartDelay"))) {
                // A value holding a space is quoted, so it comes back as one argument.
                s.Append("-").Append(arg.Key).Append("=").Append(arg.Value.Contains(' ') ? "\"" + arg.Value + "\"" : arg.Value).Append(" ");
            }
        } catch { }

        return s.ToString();
    }
}
