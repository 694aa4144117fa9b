// Stand-in for part of the Sharkbite.Irc client library that IrcChat.cs and
// src/Sharkbite/Irc/ChannelModeInfo.cs were written against; no registry serves it.
// Written from those callers and RFC 2811/2812.

namespace Sharkbite.Irc
{
	public enum ModeAction
	{
		Add,
		Remove
	}

	/// <summary>
	/// Channel modes (RFC 2811), each valued by its mode character.
	/// </summary>
	public enum ChannelMode
	{
		ChannelCreator = 'O',
		ChannelOperator = 'o',
		HalfOperator = 'h',
		Voice = 'v',
		Anonymous = 'a',
		InviteOnly = 'i',
		Moderated = 'm',
		NoOutside = 'n',
		Quiet = 'q',
		Private = 'p',
		Secret = 's',
		ServerReop = 'r',
		TopicSettable = 't',
		Password = 'k',
		UserLimit = 'l',
		Ban = 'b',
		Exception = 'e',
		Invitation = 'I'
	}

	/// <summary>
	/// The error replies of RFC 2812, by numeric. Other numerics are cast as they come.
	/// </summary>
	public enum ReplyCode
	{
		ERR_NOSUCHNICK = 401, ERR_NOSUCHSERVER = 402, ERR_NOSUCHCHANNEL = 403, ERR_CANNOTSENDTOCHAN = 404,
		ERR_TOOMANYCHANNELS = 405, ERR_WASNOSUCHNICK = 406, ERR_TOOMANYTARGETS = 407, ERR_NOSUCHSERVICE = 408,
		ERR_NOORIGIN = 409, ERR_NORECIPIENT = 411, ERR_NOTEXTTOSEND = 412, ERR_NOTOPLEVEL = 413,
		ERR_WILDTOPLEVEL = 414, ERR_BADMASK = 415, ERR_UNKNOWNCOMMAND = 421, ERR_NOMOTD = 422,
		ERR_NOADMININFO = 423, ERR_FILEERROR = 424, ERR_NONICKNAMEGIVEN = 431, ERR_ERRONEUSNICKNAME = 432,
		ERR_NICKNAMEINUSE = 433, ERR_NICKCOLLISION = 436, ERR_UNAVAILRESOURCE = 437, ERR_USERNOTINCHANNEL = 441,
		ERR_NOTONCHANNEL = 442, ERR_USERONCHANNEL = 443, ERR_NOLOGIN = 444, ERR_SUMMONDISABLED = 445,
		ERR_USERSDISABLED = 446, ERR_NOTREGISTERED = 451, ERR_NEEDMOREPARAMS = 461, ERR_ALREADYREGISTRED = 462,
		ERR_NOPERMFORHOST = 463, ERR_PASSWDMISMATCH = 464, ERR_YOUREBANNEDCREEP = 465, ERR_YOUWILLBEBANNED = 466,
		ERR_KEYSET = 467, ERR_CHANNELISFULL = 471, ERR_UNKNOWNMODE = 472, ERR_INVITEONLYCHAN = 473,
		ERR_BANNEDFROMCHAN = 474, ERR_BADCHANNELKEY = 475, ERR_BADCHANMASK = 476, ERR_NOCHANMODES = 477,
		ERR_BANLISTFULL = 478, ERR_NOPRIVILEGES = 481, ERR_CHANOPRIVSNEEDED = 482, ERR_CANTKILLSERVER = 483,
		ERR_RESTRICTED = 484, ERR_UNIQOPPRIVSNEEDED = 485, ERR_NOOPERHOST = 491, ERR_UMODEUNKNOWNFLAG = 501,
		ERR_USERSDONTMATCH = 502
	}

	public static class Rfc2812Util
	{
		public static ChannelMode CharToChannelMode(char c)
		{
			return (ChannelMode)c;
		}
	}
}
