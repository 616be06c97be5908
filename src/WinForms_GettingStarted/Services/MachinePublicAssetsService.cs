/*
 * Maps a page-side absolute URL to a file under the Resource folder of the current working
 * directory, returning the file's path or null. ResolveLocalFile looks for the machine resource
 * prefix as a whole path segment, decodes what follows it and checks that the file exists.
 * HasVersionQuery makes any URL that carries a v, ver or version query key resolve to null.
 */
using System;
using System.IO;

namespace WinForms_GettingStarted.Services
{
    internal static class MachinePublicAssetsService
    {
        /// <summary>
        /// 將頁面側公開路徑對應到機台側路徑。機台資源路徑以相對前綴形式提供，對應到目前工作目錄下的
        /// Resource 資料夾；檔案存在才視為接管成功，失敗由呼叫端退回頁面側資源。
        /// 帶有版本查詢參數（v／ver／version）的網址不接管，交由頁面側載入。
        /// </summary>
        public static string ResolveLocalFile(string webPublicUrl, string machineResourceUrl)
        {
            if (string.IsNullOrEmpty(webPublicUrl) || string.IsNullOrEmpty(machineResourceUrl))
            {
                return null;
            }
            // Backslashes become slashes and outer slashes are trimmed, so "\img\", "img/" and
            // "img" all give the prefix "img"; a prefix made only of slashes returns null.
            string relativePrefix = machineResourceUrl.Replace('\\', '/').Trim('/');
            if (relativePrefix.Length == 0)
            {
                return null;
            }
            Uri uri;
            if (!Uri.TryCreate(webPublicUrl, UriKind.Absolute, out uri))
            {
                return null;
            }
            if (HasVersionQuery(uri))
            {
                return null;
            }
            string path = uri.AbsolutePath;
            const char separator = '/';
            string marker = separator + relativePrefix + separator;
            // The prefix must appear as a whole path segment and is matched case-insensitively at
            // its first occurrence. Example: path /app/Assets/img/a%20b.png with prefix assets
            // gives rest img\a b.png and candidate <current directory>\Resource\assets\img\a
            // b.png.
            int cut = path.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (cut < 0)
            {
                return null;
            }
            string rest = Uri.UnescapeDataString(path.Substring(cut + marker.Length)).Replace('/', '\\');
            if (rest.Length == 0)
            {
                return null;
            }
            // Decoding happens before this check, so an encoded %2E%2E is refused too. Any '..'
            // substring is refused, so a name such as a..b.png is rejected as well.
            if (rest.IndexOf("..", StringComparison.Ordinal) >= 0)
            {
                return null;
            }
            // The candidate is built from the current working directory at call time, so the
            // result depends on where the process is running from, not on the executable's folder.
            string candidate = string.Format("{0}\\Resource\\{1}\\{2}", Directory.GetCurrentDirectory(), relativePrefix.Replace('/', '\\'), rest);
            if (!File.Exists(candidate))
            {
                return null;
            }
            return candidate;
        }

        private static readonly string[] VersionQueryKeys = { "v", "ver", "version" };

        /// <summary>
        /// Splits the query on '&amp;', takes each name before '=', trims it and compares it
        /// case-insensitively with whole keys. Example: ?V=3&amp;x=1 returns true, while ?video=1
        /// and a bare ? return false.
        /// </summary>
        private static bool HasVersionQuery(Uri uri)
        {
            string query = uri.Query;
            if (string.IsNullOrEmpty(query) || query == "?")
            {
                return false;
            }
            string trimmed = query.TrimStart('?');
            string[] segments = trimmed.Split('&');
            foreach (string segment in segments)
            {
                if (segment.Length == 0)
                {
                    continue;
                }
                int equals = segment.IndexOf('=');
                string name = (equals < 0 ? segment : segment.Substring(0, equals)).Trim();
                foreach (string reserved in VersionQueryKeys)
                {
                    if (string.Equals(name, reserved, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
