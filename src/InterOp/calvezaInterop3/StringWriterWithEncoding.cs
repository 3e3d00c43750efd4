/*
 * StringWriter whose Encoding property reports the encoding passed in, so XML written into it
 * declares that encoding.
 */
namespace DentalNesting.InterOp.calvezaInterop3
{
	using System.IO;
	using System.Text;

	public class StringWriterWithEncoding : StringWriter
	{
		public StringWriterWithEncoding(Encoding encoding)
			: base()
		{
			this.encoding = encoding;
		}

		private Encoding encoding;

		public override Encoding Encoding
		{
			get
			{
				return this.encoding;
			}
		}
	}
}
