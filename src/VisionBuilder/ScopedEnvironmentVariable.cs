/*
 * Sets a process-level environment variable for the lifetime of a using block and puts back the
 * earlier value on Dispose.
 */
using System;

namespace OneVisionConverter.VisionBuilder
{
	public class ScopedEnvironmentVariable : IDisposable
	{
		public ScopedEnvironmentVariable( string name, string temporaryValue )
		{
			_name = name;
			// Null when the variable was unset, so Dispose removes it again rather than leaving an
			// empty value.
			_originalValue = Environment.GetEnvironmentVariable( name );
			Environment.SetEnvironmentVariable( name, temporaryValue );
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable( _name, _originalValue );
		}

		private readonly string _name;
		private readonly string _originalValue;
	}
}
