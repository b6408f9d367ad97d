using System;
using System.IO;
using Microsoft.Win32;

namespace tsMsiActivationAccessor
{
	/// <summary>
	/// Reads the fixed-layout header of a legacy screen file located through the install registry
	/// settings.
	/// </summary>
	public class ScreenReader
	{
		private string _tswinVersion = string.Empty;
		private string _applName = string.Empty;	
		private string _applAbbr = string.Empty;
		private string _applVersion = string.Empty;
		private string _applCode = string.Empty;
		private string _countryCode = string.Empty;
		private string _copyrightDate = string.Empty;
		private string _patentNumber = string.Empty;
		private string _demoVersion = string.Empty;
		private string _noResale = string.Empty;
		private string _numUses = string.Empty;
		private string _protectLevel = string.Empty;
		private string _keyFamily = string.Empty;
		private string _registrationName = string.Empty;
		private string _activationCode = string.Empty;
		private string _checkCode = string.Empty;
		private string _numPanels = string.Empty;
		private string _future = string.Empty;

		/// <summary>
		/// All fields are reset first, so a missing or short file leaves empty strings rather than
		/// values from an earlier call.
		/// </summary>
		public void Initialize(string ScreenName)
		{
			// An empty screen folder from the registry makes this a path relative to the current
			// directory.
			string _screenFile = Path.Combine(GetScreenFolder(), ScreenName);
			if( ! Path.HasExtension(_screenFile))
				_screenFile += ".scr";

			// Clear out all our private vars
			_tswinVersion = string.Empty;
			_applName = string.Empty;
			_applAbbr = string.Empty;
			_applVersion = string.Empty;
			_applCode = string.Empty;
			_countryCode = string.Empty;
			_copyrightDate = string.Empty;
			_patentNumber = string.Empty;
			_demoVersion = string.Empty;
			_noResale = string.Empty;
			_numUses = string.Empty;
			_protectLevel = string.Empty;
			_keyFamily = string.Empty;
			_registrationName = string.Empty;
			_activationCode = string.Empty;
			_checkCode = string.Empty;
			_numPanels = string.Empty;
			_future = string.Empty;

			// See if the screen file is there    
			if(File.Exists(_screenFile))
			{
				// Open it up!
				FileStream     f  = null;
				BinaryReader   r = null;
				// Any read failure, including a file shorter than the layout, is swallowed; fields
				// read before the failure keep their values.
				try
				{
					f = new FileStream(_screenFile, FileMode.Open, FileAccess.Read);
					r = new BinaryReader(f);

					// Read in the information

					// offset 0; 6 bytes in length
					_tswinVersion = CharArrayToString(r.ReadChars(6));	

					// offset 6; 21 bytes in length
					_applName = CharArrayToString(r.ReadChars(21));	

					// offset 27; 4 bytes in length  
					_applAbbr = CharArrayToString(r.ReadChars(4));	

					// offset 31; 10 bytes in length
					_applVersion = CharArrayToString(r.ReadChars(10));	

					// offset 41; 2 bytes in length
					_applCode = r.ReadInt16().ToString();	

					// offset 43; 2 bytes in length
					_countryCode = r.ReadInt16().ToString();	

					// offset 45; 21 bytes in length
					_copyrightDate = CharArrayToString(r.ReadChars(21));	

					// offset 66; 4 bytes in length
					_patentNumber = r.ReadInt32().ToString();	

					// offset 70; 2 bytes in length
					_demoVersion = r.ReadInt16().ToString();	

					// offset 72; 2 bytes in length
					_noResale = r.ReadInt16().ToString();	

					// offset 74; 2 bytes in length
					_numUses = r.ReadInt16().ToString();	

					// offset 76; 2 bytes in length
					_protectLevel = r.ReadInt16().ToString();	

					// offset 78; 2 bytes in length
					_keyFamily = r.ReadInt16().ToString();	

					// offset 80; 31 bytes in length
					_registrationName = CharArrayToString(r.ReadChars(31));
						
					// offset 111; 4 bytes in length
					_activationCode = r.ReadInt32().ToString();	

					// offset 115; 4 bytes in length
					_checkCode = r.ReadInt32().ToString();

					// offset 119; 2 bytes in length
					_numPanels = r.ReadInt16().ToString();

					// offset 121; 20 bytes in length
					_future = CharArrayToString(r.ReadChars(20));

				}
				catch 
				{}
				finally
				{
					// Closing the reader also closes the stream, so the stream is closed directly
					// only when the reader was never created.
					if( r != null )
						r.Close();
					else if( f != null )
						f.Close();
				}
			}
		}

		public string RegistrationName
		{
			get { return _registrationName; }
		}

		public string ActivationCode
		{
			get
			{
				// A five-digit code gains a leading zero to make six digits, e.g. 12345 becomes
				// 012345; the getter also stores the padded value.
				if( 5 == _activationCode.Length )
				{
					_activationCode = "0" + _activationCode;
				}
				return _activationCode; 
			}
		}

		public string NumUses
		{
			get { return _numUses; }
		}

		/// <summary>
		/// True when the registry points to a screen folder that exists on disk.
		/// </summary>
		public bool IsUpgradeMode
		{
			get
			{
				return Directory.Exists(GetScreenFolder());
			} 
		}

		/// <summary>
		/// Returns the folder with a trailing separator, or an empty string when the key or both
		/// directory values are missing or reading fails.
		/// </summary>
		private string GetScreenFolder()
		{
			string _screenDir = string.Empty;
			try
			{
				// Get the System Directory from the registry
				RegistryKey _reg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Timberline\\General");
				if( _reg != null )
				{
					string _sysDir = string.Empty;
					object val = _reg.GetValue("System Directory");
					if( val != null )
						_sysDir = val.ToString();

					if( _sysDir == string.Empty )
					{
						val = _reg.GetValue("Workstation System Directory");
						if( val != null )
							_sysDir = val.ToString();
					}
  
					if( _sysDir != string.Empty )
					{
						_screenDir = _sysDir + "\\Screen\\";
					}
				}
			}
			catch 
			{}
			return _screenDir;
		}

		/// <summary>
		/// Strips NUL padding from both ends only; inner NULs and spaces stay.
		/// </summary>
		private string CharArrayToString(char[] chars)
		{
			string s = string.Empty;
			foreach(char c in chars)
			{
				s += c;
			}
			s = s.Trim('\0');
			return s;
		}

		public bool IsLiteODBC
		{
			get
			{
				// Both fields are compared as text; the code was read as a short integer and
				// converted to a string.
				if( _applAbbr == "OD" && _applCode == "1")
					return true;
				return false;
			}
		}
	}
}
