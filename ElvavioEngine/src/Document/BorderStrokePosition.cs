namespace Elvavio.Engine.Document;

/// <summary>边框相对路径的线位置，对齐 MS <c>CT_LineProperties/a:lnPos</c>。</summary>
public enum BorderStrokePosition
{
    /// <summary>外线（口字扩出路径外边）。</summary>
    Outside = 0,
    /// <summary>中线（与路径居中对正）。</summary>
    Center = 1,
    /// <summary>内线（口字缩入路径内边）。</summary>
    Inside = 2,
}
