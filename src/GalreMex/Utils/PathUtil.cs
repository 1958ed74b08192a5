using System.IO;
using UnityEngine;

namespace GalreMex.Utils
{
    /// <summary>
    /// 路径工具
    /// </summary>
    public static class PathUtil
    {
        /// <summary>
        /// 获取 persistentDataPath 下指定文件夹的路径（不创建文件夹）
        /// </summary>
        public static string GetPersistentDataPath(string folder)
        {
            return Path.Combine(Application.persistentDataPath, folder);
        }
    }
}
