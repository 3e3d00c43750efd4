/*
 * Message records produced while importing, and the list type they collect in, which callers use
 * to tell whether any failure was critical and to print all the messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace DentalNesting.DentalCAMReaders.Importer
{
    /// <summary>
    /// Parse Message.
    /// </summary>
    public class ParseMessage
    {
        public string Message { get; set; }
        public Exception Exception { get; set; }
        public ParseMessageType Type { get; set; }

        /// <summary>
        /// Basic constructor.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="type"></param>
        public ParseMessage(string message, ParseMessageType type)
        {
            this.Message = message;
            this.Type = type;
        }

        /// <summary>
        /// Constructor with generic parameters.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="type"></param>
        /// <param name="ex"></param>
        public ParseMessage(string message, ParseMessageType type, Exception ex)
            : this(message, type)

        {
            // The chained constructor has already set Message and Type; this adds the exception
            // that caused the message.
            this.Exception = ex;
        }

        public override string ToString()
        {
            return this.Type.ToString() + ": " + Message;
        }
    }

    /// <summary>
    /// List of ParseMessages,
    /// </summary>
    [SuppressMessage("Usage", "CA1001:Types that own disposable fields should be disposable", Justification = "<Pending>")]
    [SuppressMessage("Usage", "CA2237:Mark ISerializable types with serializable", Justification = "<Pending>")]
    [SuppressMessage("Design", "CA1035:ICollection<T> implementations should implement IsReadOnly", Justification = "<Pending>")]
    [SuppressMessage("Design", "CA1010:Generic interface should also be implemented", Justification = "<Pending>")]
    [SuppressMessage("Design", "CA1043:Use Integral Or String Argument For Indexers", Justification = "<Pending>")]
    public class ParseMessageCollection : List<ParseMessage>
    {
        public bool HasCritical
        {
            get
            {
                // True once any Critical message is present, whenever it was added, so a caller
                // checking it after a step also sees Critical messages from earlier steps.
                return this.FirstOrDefault(a => a.Type == ParseMessageType.Critical) != null;
            }
        }

        public override string ToString()
        {
            // An empty collection gives null, not an empty string; otherwise the result has one
            // Type: Message line per entry, each ending in a newline, e.g. Critical: text.
            if (this.Count == 0)
            {
                return null;
            }
            string res = "";
            foreach (ParseMessage msg in this)
            {
                res += msg.ToString() + Environment.NewLine;
            }
            return res;
        }
    }
}
