using System;
using System.IO;

namespace ICSharpCode.SharpZipLib.BZip2 {

	/// <summary>
	/// A helper class for the BZip2 classes which allows the compression and decompression of a block of memory.
	/// Not intended to add extra compression support for files other than that supplied with this library.
	/// </summary>
	public sealed class BZip2
	{
		/// <summary>
		/// Decompress the <paramref name="inStream">input</paramref> writing
		/// uncompressed data to the <paramref name="outStream">output stream</paramref>
		/// </summary>
		/// <param name="inStream">The readable stream containing data to decompress.</param>
		/// <param name="outStream">The output stream to receive the decompressed data.</param>
		public static void Decompress(Stream inStream, Stream outStream)
		{
			if ( inStream == null )
				throw new ArgumentNullException("inStream");

			if ( outStream == null )
				throw new ArgumentNullException("outStream");

			// Both streams are closed when the method returns, outStream included, so the caller
			// cannot go on using it.
			using ( outStream ) {
				using ( BZip2InputStream bzipInput = new BZip2InputStream(inStream) ) {
					// Data is copied one byte at a time until ReadByte returns -1 at the end of
					// the data.
					int nextByte = bzipInput.ReadByte();
					while (nextByte != -1) {
						outStream.WriteByte((byte)nextByte);
						nextByte = bzipInput.ReadByte();
					}
				}
			}
		}
		
		/// <summary>
		/// Compress the <paramref name="inStream">input stream</paramref> sending 
		/// result data to <paramref name="outStream">output stream</paramref>
		/// </summary>
		/// <param name="inStream">The readable stream to compress.</param>
		/// <param name="outStream">The output stream to receive the compressed data.</param>
		/// <param name="blockSize">The desired block size to compress in the range 100-900000 bytes.</param>
		/// <remarks>Increasing the block size increases compression but uses more memory.
		/// The following table shows the approximate maximum memory required for the block size:
		/// <code>
		/// blockSize  Memory required (in bytes).
		///   100      400,000
		///   200      800,000
		///   300      1,200,000
		///   400      1,600,000
		///   500      2,000,000
		///   600      2,400,000
		///   700      2,800,000
		///   800      3,200,000
		///   900      3,600,000
		/// </code>
		/// </remarks>
		public static void Compress(Stream inStream, Stream outStream, int blockSize)
		{
			if ( inStream == null )
				throw new ArgumentNullException("inStream");

			if ( outStream == null )
				throw new ArgumentNullException("outStream");

			// Here it is inStream that is disposed by this method; outStream is closed too when
			// the BZip2 output stream is disposed.
			using ( inStream ) {
				// Disposing the compressor flushes the last block, so all output is complete only
				// after this using block ends.
				using ( BZip2OutputStream bzipOutput = new BZip2OutputStream(outStream, blockSize) ) {
					int nextByte = inStream.ReadByte();
					while (nextByte != -1) {
						bzipOutput.WriteByte((byte)nextByte);
						nextByte = inStream.ReadByte();
					}
				}
			}
		}

		/// <summary>
		/// A private constructor keeps this helper from being created, so only its static methods
		/// are used.
		/// </summary>
		private BZip2()
		{
		}
	}
}
