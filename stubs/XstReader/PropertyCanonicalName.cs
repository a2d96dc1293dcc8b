// Stand-in for XstReader (reader of Outlook .pst/.ost files), written from MailVault's callers only:
// the MAPI properties MailVault asks for, by their canonical names.
namespace XstReader.ElementProperties;

public enum PropertyCanonicalName
{
    PidTagImportance = 0x0017,
    PidTagMessageClass = 0x001A,
    PidTagSentRepresentingName = 0x0042,
    PidTagSentRepresentingEmailAddress = 0x0065,
    PidTagTransportMessageHeaders = 0x007D,
    PidTagSenderName = 0x0C1A,
    PidTagSenderEmailAddress = 0x0C1F,
    PidTagMessageSize = 0x0E08,
    PidTagAttachMimeTag = 0x370E,
    PidTagSmtpAddress = 0x39FE,
    PidTagSenderSmtpAddress = 0x5D01,
    PidTagSentRepresentingSmtpAddress = 0x5D02,
}
