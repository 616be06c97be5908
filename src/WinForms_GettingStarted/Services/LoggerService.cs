/*
 * Appends a batch of JSON lines to a log file while keeping the file at or below 5 MiB. WriteBatch
 * takes an in-process lock and copies the newest part of the old file that still fits beside the
 * batch into a temporary file. It then writes the batch after that part and swaps the temporary
 * file over the target. FindBatchStart decides where the kept part begins: at the first line that
 * starts with the caller's prefix, so older content is dropped in whole batches rather than
 * mid-line.
 */
using System;
using System.IO;
using System.Text;

namespace WinForms_GettingStarted.Services
{
    internal static class LoggerService
    {
        /// <summary>
        /// 5 MiB (5 × 1024 × 1024 bytes) is both the largest batch accepted and the size the file
        /// is kept at or below after each write.
        /// </summary>
        private const int MaxFileBytes = 5242880;

        /// <summary>
        /// 單次批次寫入超出上限會拒絕，不覆寫原有紀錄。寫入時只保留舊內容中不超過上限的尾段，
        /// 並以暫存檔原子取代目標檔。剪裁比對以「完整前綴位於原內容開始或緊接換行之後」的規則固定切齊。
        /// </summary>
        /// <param name="path">目標 JSONL 檔案路徑。檔案不存在時會建立新檔。</param>
        /// <param name="batch">要一次寫入的完整 JSON 行批次，必須以換行字元結尾，否則無法接續成合法 JSONL。</param>
        /// <param name="batchStart">
        /// 批次起始行前綴（例如 <c>{"Kind":"Snapshot"</c>），以 UTF-8 位元組比對。
        /// 捲動剪裁只會從符合此位元組的完整行開始保留尾段；找不到符合行即丟棄整段舊有內容。
        /// </param>
        internal static void WriteBatch(string path, string batch, string batchStart)
        {
            // The batch is measured in UTF-8 bytes, not characters, so multi-byte text counts in
            // full against the limit.
            byte[] output = Encoding.UTF8.GetBytes(batch);
            if (output.Length > MaxFileBytes)
            {
                throw new InvalidOperationException("單批紀錄超過 5 MiB，未覆寫原有紀錄。");
            }

            // WriteGate only orders writers within this process; while the tail is being copied,
            // the target is opened with FileShare.Read.
            lock (WriteGate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Each write gets a fresh GUID-named temporary file beside the target. CreateNew
                // makes the open fail rather than overwrite an existing file.
                string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    bool exists = File.Exists(path);
                    using (FileStream target = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        if (exists)
                        {
                            using (FileStream source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                // Keeps as much of the old file as fits next to the batch.
                                // Example: a 5,000,000-byte file and a 400,000-byte batch give
                                // keepBytes = min(5,000,000, 4,842,880) = 4,842,880 and tailStart
                                // = 157,120.
                                int keepBytes = (int)Math.Min(source.Length, MaxFileBytes - output.Length);
                                long tailStart = source.Length - keepBytes;
                                // The tail counts as starting on a line when it begins at offset 0
                                // or the byte just before it is '\n'. Otherwise its first line is
                                // a fragment that FindBatchStart must not match.
                                bool startsOnLine = tailStart == 0;
                                if (tailStart > 0)
                                {
                                    source.Position = tailStart - 1;
                                    startsOnLine = source.ReadByte() == '\n';
                                }
                                source.Position = tailStart;
                                byte[] tail = new byte[keepBytes];
                                int offset = 0;
                                // Read may return fewer bytes than asked, so this loops until the
                                // tail is full. A zero read means the file shrank during the copy,
                                // and the whole write is abandoned.
                                while (offset < tail.Length)
                                {
                                    int read = source.Read(tail, offset, tail.Length - offset);
                                    if (read == 0)
                                    {
                                        throw new EndOfStreamException("讀取舊紀錄時檔案長度改變。");
                                    }
                                    offset += read;
                                }
                                byte[] prefix = Encoding.UTF8.GetBytes(batchStart);
                                int start = FindBatchStart(tail, prefix, startsOnLine);
                                target.Write(tail, start, tail.Length - start);
                            }
                        }
                        target.Write(output, 0, output.Length);
                        // Flush(true) pushes the temporary file's data to disk before it is
                        // swapped over the target.
                        target.Flush(true);
                    }

                    if (exists)
                    {
                        // File.Replace swaps the new content over an existing target; a first
                        // write has nothing to replace, so it uses File.Move.
                        File.Replace(temporaryPath, path, null);
                    }
                    else
                    {
                        File.Move(temporaryPath, path);
                    }
                }
                finally
                {
                    try
                    {
                        // After a successful swap the temporary file is gone and File.Delete does
                        // nothing; after a failure it removes the leftover. IO and access errors
                        // from this delete are swallowed so they cannot hide the exception that
                        // caused the failure.
                        File.Delete(temporaryPath);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the index of the first line in tail that begins with prefix, or tail.Length when
        /// none does, in which case the caller keeps nothing of the old file. Index 0 counts as a
        /// line start only when startsAtLine is true; at any other index the previous byte must be
        /// '\n'. Positions too close to the end to hold the whole prefix are not tried.
        /// </summary>
        private static int FindBatchStart(byte[] tail, byte[] prefix, bool startsAtLine)
        {
            for (int index = 0; index <= tail.Length - prefix.Length; index++)
            {
                bool boundary = index == 0 ? startsAtLine : tail[index - 1] == '\n';
                if (!boundary)
                {
                    continue;
                }
                bool match = true;
                for (int offset = 0; offset < prefix.Length; offset++)
                {
                    if (tail[index + offset] != prefix[offset])
                    {
                        match = false;
                        break;
                    }
                }
                if (match)
                {
                    return index;
                }
            }
            return tail.Length;
        }

        private static readonly object WriteGate = new object();
    }
}
