/*
 * Downloads a file from the server's file archive into a TMP folder under the server directory,
 * fetching it in 1 MB chunks. Download picks a unique local name and returns its path; nothing
 * here deletes the file after a successful download.
 */
using System;
using System.IO;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api.Contracts;
using Pilot.Connection.Settings;

namespace Pilot.Connection.Remote
{
    public class FileLoader : IFileLoader
    {
        private readonly IFileArchiveApi _fileArchiveApi;
        private readonly IDirectoryProvider _directoryProvider;
        
        public FileLoader(IFileArchiveApi fileArchiveApi, IDirectoryProvider directoryProvider)
        {
            _fileArchiveApi = fileArchiveApi;
            _directoryProvider = directoryProvider;
        }

        public string Download(INFile inFile)
        {
            // A fresh Guid keeps two downloads of the same file from sharing a path; only the
            // extension of the server-side name is kept.
            string fileName = Guid.NewGuid() + Path.GetExtension(inFile.Name);
            string filePath = GetTempPath(fileName);
            return DownloadFileBase(inFile, filePath);
        }

        public string GetTempPath()
        {
            // Created on first use, so callers can write to the returned path at once.
            string tmp = Path.Combine(_directoryProvider.GetServerDirectory(),"TMP");
            if (!Directory.Exists(tmp))
                Directory.CreateDirectory(tmp);
            return tmp;
        }

        public string GetTempPath(string fileName)
        {
            return Path.Combine(GetTempPath(), fileName);
        }

        private string DownloadFileBase(INFile inFile, string filePath)
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            try
            {
                using (BinaryWriter writer = new BinaryWriter(File.OpenWrite(filePath)))
                {
                    // Offsets are relative to the position the archive reports for the file.
                    // Example: a Size of 2,500,000 gives chunks of 1048576, 1048576 and 402848
                    // bytes, read at pos, pos+1048576 and pos+2097152; a Size of 0 skips the loop
                    // and leaves an empty file.
                    long pos = _fileArchiveApi.GetFilePosition(inFile.Id);
                    long size = inFile.Size;
                    while (size > 0)
                    {
                        int chunkSize = size > CHUNK_SIZE ? CHUNK_SIZE : (int)size;
                        byte[] bytes = _fileArchiveApi.GetFileChunk(inFile.Id, pos + inFile.Size - size, chunkSize);
                        writer.Write(bytes);
                        size -= chunkSize;
                    }
                    writer.Close();
                }
            }
            catch (Exception)
            {
                // A partial file is removed whatever the error, server or transfer.
                if (File.Exists(filePath))
                    File.Delete(filePath);

                throw;
            }
            return filePath;
        }

        private static int CHUNK_SIZE = 1048576;
    }
}
