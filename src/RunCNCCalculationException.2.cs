/*
 * An exception for CNC calculation failures that can carry file information. When no information
 * was set on it, the getter walks the InnerException chain and returns the first nested exception
 * of this type's information, which may in turn search its own chain.
 */
using System;

namespace DentalNesting {
	public class RunCNCCalculationException : Exception {
		private CNCFileInformation.Information _CNCFileInformation;

		public CNCFileInformation.Information CNCFileInformation {
			get {
				if (_CNCFileInformation != null) {
					return _CNCFileInformation;
				}

				for (Exception curException = InnerException; curException != null; curException = curException.InnerException) {
					if (curException is RunCNCCalculationException ex) {
						// Recursing through the nested getter means its own chain is searched if
						// its field is null.
						return ex.CNCFileInformation;
					}

					// An exception that is its own inner exception would keep this loop going
					// forever, so it is reported without rethrowing and the search stops.
					if (curException == curException.InnerException) {
						DentalConfig.ErrorReporting.HandleException(new Exception("InnerException loop"), false);
						break;
					}
				}

				return null;
			} set => _CNCFileInformation = value;
		}

		public RunCNCCalculationException(string str, Exception exc, CNCFileInformation.Information CNCFileInformation) : base(str, exc) {
			this.CNCFileInformation = CNCFileInformation;
		}
		public RunCNCCalculationException(string str, CNCFileInformation.Information CNCFileInformation) : base(str) {
			this.CNCFileInformation = CNCFileInformation;
		}
		/// <summary>
		/// Leaves the field null, so the getter falls back to the inner chain.
		/// </summary>
		public RunCNCCalculationException(string str, Exception exc) : base(str, exc) { }
		public RunCNCCalculationException(string str) : base(str) { }

		public override string ToString() {
			return $"CNCCalculationException( {base.ToString()} )";
		}
	}
}
