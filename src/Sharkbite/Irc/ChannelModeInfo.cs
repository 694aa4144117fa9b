using System;
using System.Collections;

namespace Sharkbite.Irc
{
	/// <summary>
	/// Represents a channel mode plus an accompanying parameter.
	/// </summary>
	public sealed class ChannelModeInfo
	{
		/// <summary>
		/// Specifies if the mode should be added or removed.
		/// </summary>
		private ModeAction action;
		/// <summary>
		/// The mode.
		/// </summary>
		private ChannelMode mode;
		/// <summary>
		/// A parameter associated with the mode.
		/// </summary>
		private string parameter;

		public ModeAction Action
		{
			get
			{
				return action;
			}
			set
			{
				action = value;
			}
		}
		
		public ChannelMode Mode
		{
			get
			{
				return mode;
			}
			set
			{
				mode = value;
			}
		}
		
		public string Parameter
		{
			get
			{
				return parameter;
			}
			set
			{
				parameter = value;
			}
		}
		
		public override string ToString()
		{
			return String.Format("Action={0} Mode={1} Parameter={2}", Action, Mode, Parameter);
		}
		
		/// <summary>
		/// Parses the tokenized parameters in order to ascertain mode information.
		/// </summary>
		/// <param name="tokens"> The token array as returned from
		/// IrcResponse.Parameters. </param>
		/// <param name="start"> The index of the first token that contains the modes.
		///  </param>
		/// <returns> An array of ChannelModeInfo objects containing the mode information.
		///  </returns>
		internal static ChannelModeInfo[] ParseModes(string[] tokens, int start)
		{
			// Variable for incoming token index
			int i;
			// Variable containing the element objects
			ArrayList list = new ArrayList();
            		// Parse the modes from the second element onward
            		for (i = start; i < tokens.Length; )
			{
				// Create new ChannelModeInfo object
				ChannelModeInfo info = new ChannelModeInfo();
				
				// Get the characters of the current token for parsing
				int j = i + 1;
				// Each character run such as "+o-v" is read one mode at a time. The Action set by
				// the last '+' or '-' carries over to the modes after it.
				for (int k = 0; k < tokens[i].Length; k++)
				{
					// Check for mode addition
					while (k < tokens[i].Length && tokens[i][k] == '+')
					{
						info.Action = ModeAction.Add;
						k++;
					}
					
					// Check for mode subtraction
					while (k < tokens[i].Length && tokens[i][k] == '-')
					{
						info.Action = ModeAction.Remove;
						k++;
					}
					
					// Check that at least one action token was parsed
					if (k == 0)
					{
						// Throws when a token does not begin with '+' or '-'.
						throw new Exception();
					}
					
					// Check that at least one mode character follows the action token
					if (k < tokens[i].Length)
					{
						// Switch for each mode character
						switch (tokens[i][k])
						{
							case 'I' :
							case 'O' :
							case 'b' :
							case 'e' :
							case 'h' :
							case 'k' :
							case 'o' :
							case 'v' :
								info.Mode = Rfc2812Util.CharToChannelMode(tokens[i][k]);
								// These modes take the next unused token as their parameter.
								// Running out of tokens throws IndexOutOfRangeException.
								info.Parameter = tokens[j++];
								break;
							
							case 'l' :
								info.Mode = Rfc2812Util.CharToChannelMode(tokens[i][k]);
								// The limit mode takes a parameter only when it is being added.
								if (info.Action == ModeAction.Add) info.Parameter = tokens[j++];
								else
								{
									info.Parameter = "";
								}
								break;
							
							default :
								info.Mode = Rfc2812Util.CharToChannelMode(tokens[i][k]);
								info.Parameter = "";
								
								break;
						
						}
					}
					
					// Insert the new ChannelModeInfo object into the list
					list.Add(info.MemberwiseClone());
				}
				// The next mode token comes after any parameters this token used up.
				i = j;
			}
			ChannelModeInfo[] clientListArray = new ChannelModeInfo[list.Count];
			for (int i1 = 0; i1 < list.Count; i1++)
			{
				clientListArray[i1] = (ChannelModeInfo) list[i1];
			}
			return clientListArray;
		}
	}
}
