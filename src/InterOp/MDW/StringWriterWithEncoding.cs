using System;
using System.Text;
using System.Windows.Forms;
using System.IO;

using DentalData;

using DentalConfig.Utils;

namespace DentalNesting.InterOp.MDW
{
  /// <summary>
  /// String writer with encoding
  /// </summary>
  public class StringWriterWithEncoding : StringWriter
  {
    #region Member Variables
    /// <summary>
    /// Encoding
    /// </summary>
    private Encoding encoding;
    #endregion

    #region Constructors
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="encoding"></param>
    public StringWriterWithEncoding(Encoding encoding)
    {
      // A StringWriter always reports UTF-16; keeping the given encoding lets writers that emit an
      // encoding declaration, such as XML writers, name this one instead.
      this.encoding = encoding;
    }
    #endregion

    /// <summary>
    /// Encoding
    /// </summary>
    public override Encoding Encoding
    {
      get
      {
        // Returns the encoding given to the constructor, which may be null.
        return this.encoding;
      }
    }
  }
}
