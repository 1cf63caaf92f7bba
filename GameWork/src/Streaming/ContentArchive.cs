using System;

using EasyPak;

using Microsoft.Xna.Framework.Content;

namespace GameWork.Streaming
{

/// <summary>
/// 基于包的内容管理器
/// </summary>
public class ContentArchive
{
    public readonly PakFile Pak;
    /// <summary>
    ///实际内容加载 
    /// </summary>
    public ContentManager Content;

    /// <summary>
    /// 创建一个保存内容管理器
    /// </summary>
    /// <param name="serviceProvider"></param>
    /// <param name="pak">设置记录内容的包</param>
    public ContentArchive(
        System.IServiceProvider serviceProvider,
        EasyPak.PakFile pak
        )
    {
        Pak = pak;
        // Content is loaded through the pack rather than loose files. Pak keeps the same pack for
        // direct access.
        Content = new PakContentManager(serviceProvider, pak);
    }

}


}//ns GameWork.Streaming
