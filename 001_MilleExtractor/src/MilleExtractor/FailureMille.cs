/*
 * Holds the details of one error as plain fields, plus a wrapper type that carries one such error.
 * Every property just reads or writes its backing field, with no checks, defaults or conversion,
 * so each value stays null until it is set.
 */
namespace MilleExtractor
{
    public class Apierror
    {
        private string businessErrorCodeField;

        private string statusCodeField;

        private string messageField;

        private string timestampField;

        private string debugMessageField;

        private object subErrorsField;

        private string traceIdField;

        private string spanIdField;

        private object codRichiestaField;

        public string businessErrorCode
        {
            get
            {
                return this.businessErrorCodeField;
            }
            set
            {
                this.businessErrorCodeField = value;
            }
        }

        /// <summary>
        /// The status code is kept as text, so a caller that compares it with a number must parse
        /// it first, and a non-numeric value is stored as it is.
        /// </summary>
        public string statusCode
        {
            get
            {
                return this.statusCodeField;
            }
            set
            {
                this.statusCodeField = value;
            }
        }

        public string message
        {
            get
            {
                return this.messageField;
            }
            set
            {
                this.messageField = value;
            }
        }

        /// <summary>
        /// The timestamp is kept as an unparsed string, and no date format is checked here.
        /// </summary>
        public string timestamp
        {
            get
            {
                return this.timestampField;
            }
            set
            {
                this.timestampField = value;
            }
        }

        public string debugMessage
        {
            get
            {
                return this.debugMessageField;
            }
            set
            {
                this.debugMessageField = value;
            }
        }

        /// <summary>
        /// Typed as object, so it accepts any value, including a collection or null, and readers
        /// must check its actual type before using it.
        /// </summary>
        public object subErrors
        {
            get
            {
                return this.subErrorsField;
            }
            set
            {
                this.subErrorsField = value;
            }
        }

        public string traceId
        {
            get
            {
                return this.traceIdField;
            }
            set
            {
                this.traceIdField = value;
            }
        }

        public string spanId
        {
            get
            {
                return this.spanIdField;
            }
            set
            {
                this.spanIdField = value;
            }
        }

        /// <summary>
        /// Also typed as object, so the same check on the actual type applies here as for
        /// subErrors.
        /// </summary>
        public object codRichiesta
        {
            get
            {
                return this.codRichiestaField;
            }
            set
            {
                this.codRichiestaField = value;
            }
        }
    }

    /// <summary>
    /// Holds a single error. A new instance has apierror set to null, so code that reads it must
    /// check for null before using its members.
    /// </summary>
    public class Failure
    {
        private Apierror apierrorField;

        public Apierror apierror
        {
            get
            {
                return apierrorField;
            }
            set
            {
                apierrorField = value;
            }
        }
    }
}
