/*
 * Keeps the packet cache as one file of raw packets laid end to end. A single writer appends and
 * flushes each packet, and GetReader opens independent read streams from the start of the file,
 * which FileShare.ReadWrite on both sides allows. Reset truncates the file for a new session, and
 * Dispose closes it and deletes it.
 */
using System;
using System.IO;

namespace Collabo
{
    public class FileBuffer : IDisposable
    {
        private BinaryWriter bwStream;
        private readonly string m_filePath;

        public FileBuffer(string path)
        {
            m_filePath = path;
            Init();
        }

        public FileBuffer(int port, string clientName)
        {
            m_filePath = GetDefaultPath(port, clientName);
            Init();
        }

        private void Init()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_filePath));
            // FileMode.Create truncates any file already at the same path.
            FileStream fs = new FileStream(m_filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            bwStream = new BinaryWriter(fs);
            bwStream.Flush();
        }
        public void Write(byte[] data, int length)
        {
            try
            {
                bwStream.Write(data, 0, length);
                // Flushed after every packet so readers opened elsewhere see it at once.
                bwStream.Flush();
            }
            catch(Exception)
            {
                //Can throw exception on shutdown
            }
        }

        public BinaryReader GetReader()
        {
            // Each call returns a new stream positioned at the start; the caller disposes it.
            return new BinaryReader(new FileStream(m_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        }

        public void Dispose()
        {
            bwStream?.Dispose();
            bwStream = null;

            GC.SuppressFinalize(this);

            //Remove file
            if (File.Exists(m_filePath))
            {
                try
                {
                    File.Delete(m_filePath);
                }
                catch (Exception) { } //Could be un-written
            }
        }

        public void Reset()
        {
            // Truncating also moves the write position back to 0, so the next packet starts the
            // file.
            bwStream.BaseStream.SetLength(0);
            bwStream.Flush();
        }

        private static string GetDefaultPath(int port, string clientName)
        {
            // Example: port 22029 gives session_22029.bin in a ClientName folder under the temp
            // directory.
            return string.Concat(Path.GetTempPath(), clientName, Path.DirectorySeparatorChar, "session_", port, ".bin");
        }
    }
}
