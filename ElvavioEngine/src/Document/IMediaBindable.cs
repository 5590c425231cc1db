namespace Elvavio.Engine.Document;

/// <summary>媒体绑定方式。</summary>
public enum MediaBindKind
{
    /// <summary>
    /// None means nothing is bound. Video and Image refer to resource items, and Element refers to
    /// another element's id.
    /// </summary>
    None = 0,
    Video = 1,
    Image = 2,
    Element = 3,
}

/// <summary>可绑定媒体资源或激活的元素接口。</summary>
public interface IMediaBindable
{
    /// <summary>绑定的资源项 id 或元素 id</summary>
    string? BoundResource { get; set; }

    /// <summary>绑定类型</summary>
    MediaBindKind BindKind { get; set; }

    /// <summary>播放组 id</summary>
    string? PlayGroupId { get; set; }

    /// <summary>是否已激活</summary>
    bool IsActive { get; set; }

    /// <summary>激活此元素。</summary>
    void Activate();

    /// <summary>停用此元素。</summary>
    void Deactivate();
}
