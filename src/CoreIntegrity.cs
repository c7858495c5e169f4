using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace MyVpnWindows
{
    /// <summary>
    /// Проверка целостности сетевого модуля: SHA-256 файлов ядра сверяется с
    /// эталонной контрольной суммой, вшитой в exe (ресурс core.sha256). Чистый .NET, без внешних пакетов.
    /// </summary>
    public static class CoreIntegrity
    {
        private const string ResourceName = "core.sha256";

        // Кэш по (путь + реквизиты файла): повторные проверки не хешируют файл заново.
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, string> VerifiedCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, string> _expected; // ленивая загрузка эталона

        /// <summary>
        /// Проверяет перечисленные файлы в папке ядра по эталону. Возвращает null если всё совпало,
        /// иначе русский текст причины для пользователя.
        /// </summary>
        public static string VerifyFiles(string coreDir, params string[] fileNames)
        {
            var expected = LoadExpected();
            if (expected == null || expected.Count == 0)
                return "Не найден эталон контрольных сумм сетевого модуля (core.sha256). Переустановите приложение.";

            foreach (var name in fileNames)
            {
                var path = Path.Combine(coreDir, name);
                if (!File.Exists(path))
                    return "Не найден файл " + name + ".";

                if (!expected.TryGetValue(name, out string want))
                    return "Для файла " + name + " нет эталонной контрольной суммы.";

                // Быстрый путь: тот же размер и время изменения, что и при прошлой успешной проверке.
                var fi = new FileInfo(path);
                // The stamp covers length and UTC write ticks, and a change to either forces a
                // rehash. Only successes are cached, so a mismatching file is rehashed on every
                // call.
                string stamp = path + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                lock (Sync)
                {
                    if (VerifiedCache.TryGetValue(path, out string cached) && cached == stamp)
                        continue;
                }

                var got = ReleaseVerifier.ComputeFileSha256(path);
                if (!string.Equals(got, want, StringComparison.OrdinalIgnoreCase))
                    return "Контрольная сумма " + name + " не совпадает с эталоном. Файл повреждён или изменён — переустановите приложение.";

                lock (Sync) { VerifiedCache[path] = stamp; }
            }
            return null; // всё ок
        }

        /// <summary>
        /// Loaded once per process. A missing or unreadable resource is kept as an empty map and
        /// never retried.
        /// </summary>
        private static Dictionary<string, string> LoadExpected()
        {
            lock (Sync)
            {
                if (_expected != null)
                    return _expected;

                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    var asm = Assembly.GetExecutingAssembly();
                    using (var stream = asm.GetManifestResourceStream(ResourceName))
                    {
                        if (stream != null)
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                string line;
                                while ((line = reader.ReadLine()) != null)
                                {
                                    line = line.Trim();
                                    if (line.Length == 0 || line.StartsWith("#"))
                                        continue;
                                    // формат GNU: "<64hex>  <имя файла>"
                                    var parts = line.Split(new[] { ' ', '\t', '*' }, StringSplitOptions.RemoveEmptyEntries);
                                    // A line whose first field is not 64 characters is skipped. A
                                    // later line for the same name overwrites an earlier one.
                                    if (parts.Length >= 2 && parts[0].Length == 64)
                                        map[parts[1]] = parts[0].ToLowerInvariant();
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // нет ресурса/не читается → пустой эталон, вызывающий покажет сообщение
                }
                _expected = map;
                return _expected;
            }
        }
    }
}
