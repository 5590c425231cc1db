namespace Elvavio.Engine.Document;

/// <summary>阴影子类型。</summary>
public enum ShadowKind
{
    /// <summary>外（投射）阴影。</summary>
    Drop = 0,

    /// <summary>地平面阴影（沿 Y 轴对称的镜像阴影）。</summary>
    Floor = 1,
}
