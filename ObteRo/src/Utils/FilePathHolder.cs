using System;
using System.IO;
using System.Reflection;

namespace ObteRo.Utils
{
    /// <summary>
    /// アドインで使うファイルパスを保持する。
    /// </summary>
    public class FilePathHolder
    {
        public static FilePathHolder Instance { get; } = new FilePathHolder();

        /// <summary>
        /// アドインアセンブリ（dll）のパス。
        /// </summary>
        public string AssemblyPath { get; } = Assembly.GetExecutingAssembly().Location;

        /// <summary>
        /// ユーザーのダウンロードフォルダ。存在しない場合は null。
        /// </summary>
        public static string? GetDownloadsDirectory()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            return Directory.Exists(path) ? path : null;
        }
    }
}
