/*
 * Lets an update run report steps, status, progress and logs, and await Retry or Close after
 * failures.
 */
using System.Threading.Tasks;

namespace QuaroTec;

internal interface IUpdaterUi
{
    void Step(int index);
    void Status(string text);
    void Progress(double percent);
    void Log(string line);
    Task<UpdaterFailAction> FailAsync(string message, string detail);
}

public enum UpdaterFailAction { Close, Retry }
