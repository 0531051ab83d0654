using System;
using System.IO;

namespace NORROREX.Library
{
    /// <summary>
    /// 程序集工具
    /// </summary>
    public static class AssemblyUtils
    {
        /// <summary>
        /// 读取PE文件头中的链接时间
        /// </summary>
        /// <param name="path">程序集路径</param>
        /// <returns>链接时间(UTC)</returns>
        public static DateTime RetrieveLinkerTimestamp(string path)
        {
            // The PE header's offset is at 0x3C; its TimeDateStamp, seconds since 1970 (UTC),
            // follows the "PE\0\0" signature and the 4 bytes of Machine and NumberOfSections.
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                reader.BaseStream.Seek(0x3C, SeekOrigin.Begin);
                int peHeaderOffset = reader.ReadInt32();
                reader.BaseStream.Seek(peHeaderOffset + 8, SeekOrigin.Begin);
                uint secondsSince1970 = reader.ReadUInt32();
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(secondsSince1970);
            }
        }
    }
}
