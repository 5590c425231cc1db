namespace Elvavio.Engine.Commands;

/// <summary>引擎领域命令（可撤销/重做）。</summary>
public interface IEngineCommand
{
    /// <summary>执行命令。</summary>
    void Execute();

    /// <summary>撤销命令。</summary>
    void Undo();
}
