/*
 * Compresses InputFile into OutputFile as a raw Deflate stream, and expands such a stream back.
 * Both directions work in chunks of at most 32767 bytes and raise a base-class progress report
 * after each chunk.
 */
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;

namespace Green.DbTools
{
    /// <summary>
    /// Summary description for GZipCompress.
    /// </summary>
    public class GZipCompress:Compresser
    {
        public override void Compress()
        {
   
            var sourceFile = File.OpenRead(_inFile);
            var destinationFile = File.Create(_outFile);
         
            // The chunk size is the file length capped at 32767, and _max is the number of whole
            // chunks. Example: a 100000-byte file gives 3, and the loop then writes four chunks
            // (three full ones and 1699 bytes), reporting steps 0 to 3.
            int perStep = sourceFile.Length < 32767 ? (int)sourceFile.Length : 32767;
            int theByte;
            
            _step = 0;
            if (perStep > 0)
            {
                _max =(int)(sourceFile.Length/perStep);
            }

            byte[] buffer = new byte[perStep];

            // Disposing the Deflate stream at the end of the block flushes the last compressed
            // bytes to the destination.
            using (var compressionStream =
                new DeflateStream(destinationFile,
                                      CompressionMode.Compress))
            {
                // read the next chunk from the source file
                // and stick it in buffer
                theByte = sourceFile.Read(buffer,0,buffer.Length);

                
                while (theByte > 0)
                {
                    compressionStream.Write(buffer,0, theByte);
                    theByte = sourceFile.Read(buffer,0, buffer.Length);
                    OnProgress();
                }
            }
            sourceFile.Close();
            destinationFile.Close();
        }

        public override void Uncompress()
        {
            //  create our file streams
            var destinationFile = File.Create(_outFile);
            var sourceFile = File.OpenRead(_inFile);

            // Sizes here come from the compressed file's length, while each report follows one
            // chunk read from the decompressed stream.
            int perStep = sourceFile.Length < 32767 ? (int)sourceFile.Length : 32767;
            int theByte;

            _step = 0;
            if (perStep > 0)
            {
                _max = (int)(sourceFile.Length/perStep) ;
            }
            
            //  create our buffer
            byte[] buffer = new byte[perStep];

            //  create the insance of the DeflateStream class which will 
            //  handle the uncompression
            using (var compressionStream =
                  new DeflateStream(sourceFile,
                                      CompressionMode.Decompress))
            {
                //  move a chunk of the stream into the buffer
                theByte = compressionStream.Read(buffer,0, buffer.Length);

                //  keep reading the chunks down the stream until
                //  there are no more bytes left
                while (theByte > 0)
                {
                    //  save the buffer down the stream to the destination file
                    destinationFile.Write(buffer,0, theByte);

                    //  move another chunk of the stream into the buffer
                    theByte = compressionStream.Read(buffer,0, buffer.Length);
                    OnProgress();
                }
            }
            destinationFile.Close();
            sourceFile.Close();
        }
    }
}
