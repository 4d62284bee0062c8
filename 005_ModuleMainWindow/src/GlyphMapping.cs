using LanbeNo.Ui.Infrastructure.Helpers;

namespace ModuleMainWindow
{
    /// <summary>
    /// Provides the mapping of defined names to glyph characters.
    /// </summary>
    public static class GlyphMapping
    {
        /// <summary>
        /// Arrow that bounced
        /// </summary>
        public const string ArrowBounceRight = "A";

        /// <summary>
        /// Arrows in both directions
        /// </summary>
        public const string ArrowCurveUpDown = "B";

        /// <summary>
        /// 2 horizontal arrows
        /// </summary>
        public const string ArrowDoubleLine = "C";

        /// <summary>
        /// Arrow into tray
        /// </summary>
        public const string ArrowDownload = "D";

        /// <summary>
        /// Arrow pointing DOWN and RIGHT
        /// </summary>
        public const string ArrowDownRight = "E";

        /// <summary>
        /// Arrow head pointing DOWN
        /// </summary>
        public const string ArrowHeadDown = "F";

        /// <summary>
        /// Left arrow in a circle
        /// </summary>
        public const string ArrowLeftCirceled = "G";

        /// <summary>
        /// Recall information
        /// </summary>
        public const string ArrowReturnLeft = "H";

        /// <summary>
        /// Arrow pointing RIGHT
        /// </summary>
        public const string ArrowRight = "I";

        /// <summary>
        /// Right-facing arrow in a circle
        /// </summary>
        public const string ArrowRightCirceled = "J";

        /// <summary>
        /// Speed - sometimes indicating forwarding of a call
        /// </summary>
        public const string ArrowRightFast = "K";

        /// <summary>
        /// Snake
        /// </summary>
        public const string ArrowRightSnake = "L";

        /// <summary>
        /// Arrow in a shaded box
        /// </summary>
        public const string ArrowStripedDown = "M";

        /// <summary>
        /// Arrow in a shaded box
        /// </summary>
        public const string ArrowStripedLeft = "N";

        /// <summary>
        /// Arrow in a shaded box
        /// </summary>
        public const string ArrowStripedRight = "O";

        /// <summary>
        /// Arrow in a shaded box
        /// </summary>
        public const string ArrowStripedUp = "P";

        /// <summary>
        /// Arrow pointing UP into a box
        /// </summary>
        public const string ArrowUpgrade = "Q";

        /// <summary>
        /// Arow pointing LEFT and UP
        /// </summary>
        public const string ArrowUpLeft = "R";

        /// <summary>
        /// Pause
        /// </summary>
        public const string ButtonPause = "S";

        /// <summary>
        /// Play
        /// </summary>
        public const string ButtonPlay = "T";

        /// <summary>
        /// Cassette, used for saving settings
        /// </summary>
        public const string casette = "U";

        /// <summary>
        /// Chat bubble
        /// </summary>
        public const string ChatBubble = "V";

        /// <summary>
        /// Check mark. Form is unapproved.
        /// </summary>
        public const string Checkmark = "W";

        /// <summary>
        /// User clock - e.g. activity start
        /// </summary>
        public const string clock = "X";

        /// <summary>
        /// Contact Card
        /// </summary>
        public const string ContactCard = "Y";

        /// <summary>
        /// Company logo
        /// </summary>
        public const string WelnolinLogo = "Z";

        /// <summary>
        /// Generic person image - used for approved forms
        /// </summary>
        public const string dude = "a";

        /// <summary>
        /// Email
        /// </summary>
        public const string envelope = "b";

        /// <summary>
        /// Folder
        /// </summary>
        public const string folder = "c";

        /// <summary>
        /// Yes, the gear icon
        /// </summary>
        public const string gear = "d";

        /// <summary>
        /// Help icon - card with question mark
        /// </summary>
        public const string Help = "e";

        /// <summary>
        /// Help icon - card with question mark, smaller face
        /// </summary>
        public const string HelpRegular = "f";

        /// <summary>
        /// Keypad
        /// </summary>
        public const string Keypad = "g";

        /// <summary>
        /// Icon of capital "i"
        /// </summary>
        public const string LetterI = "h";

        /// <summary>
        /// Log out
        /// </summary>
        public const string LogOut = "i";

        /// <summary>
        /// Magnifying glass
        /// </summary>
        public const string MagnifyingGlass = "j";

        /// <summary>
        /// Microphone
        /// </summary>
        public const string Microphone = "k";

        /// <summary>
        /// Microphone but with off sign
        /// </summary>
        public const string MicrophoneMuted = "l";

        /// <summary>
        /// Cell phone - start of working day
        /// </summary>
        public const string Mobile = "m";

        /// <summary>
        /// Cell phone - with crossed circle - used in diversion
        /// </summary>
        public const string MobileNot = "n";

        /// <summary>
        /// Teams dude
        /// </summary>
        public const string MsTeamsDude = "o";

        /// <summary>
        /// Neutron
        /// </summary>
        public const string neutrons = "p";

        /// <summary>
        /// Neutron with an eighth variation - i.e. a highlighted orbital
        /// </summary>
        public const string NeutronSchedule = "q";

        /// <summary>
        /// Speaker with off sign
        /// </summary>
        public const string NoSpeaker = "r";

        /// <summary>
        /// Old phone handset - start of working day
        /// </summary>
        public const string OldPhone = "s";

        /// <summary>
        /// Old phone hanset with a sign on it
        /// </summary>
        public const string OldPhoneNot = "t";

        /// <summary>
        /// Tip of a pen
        /// </summary>
        public const string pen = "u";

        /// <summary>
        /// An icon of a phone handset
        /// </summary>
        public const string phone = "v";

        /// <summary>
        /// Phone with a clock
        /// </summary>
        public const string PhoneHistory = "w";

        /// <summary>
        /// Phone but with a sign on it
        /// </summary>
        public const string PhoneOff = "x";

        /// <summary>
        /// Phone handset with a smaller sign on it
        /// </summary>
        public const string PhoneWhisper = "y";

        /// <summary>
        /// Plus sign
        /// </summary>
        public const string PlusSign = "z";

        /// <summary>
        /// Start of working day sign (on/off sign)
        /// </summary>
        public const string power = "0";

        /// <summary>
        /// Powered by
        /// </summary>
        public const string PoweredBy = "1";

        /// <summary>
        /// Little round sign
        /// </summary>
        public const string record = "2";

        /// <summary>
        /// The red record dot
        /// </summary>
        public const string RecordIndicator = "3";

        /// <summary>
        /// Like a shield
        /// </summary>
        public const string Shield = "4";

        /// <summary>
        /// Speaker
        /// </summary>
        public const string Speaker = "5";

        /// <summary>
        /// Speaker with a wave from it
        /// </summary>
        public const string SpeakerSilent = "6";

        /// <summary>
        /// Start a divert
        /// </summary>
        public const string star = "7";

        /// <summary>
        /// Delete item
        /// </summary>
        public const string trashcan = "8";

        /// <summary>
        /// Approved
        /// </summary>
        public const string Verified = "9";

        /// <summary>
        /// Unapproved
        /// </summary>
        public const string VerifiedUnknown = "!";

        /// <summary>
        /// Approve, also form approved
        /// </summary>
        public const string Verify = "\"";

        /// <summary>
        /// Failed (Approve Negative)
        /// </summary>
        public const string VerifyFailed = "#";

        /// <summary>
        /// Video camera
        /// </summary>
        public const string Video = "$";

        /// <summary>
        /// A page in the copy light colour as the background of the calling card
        /// </summary>
        public const string CopyLight = "%";

        /// <summary>
        /// Rotating arrows (redo) in the background of a diverted call card
        /// </summary>
        public const string Redo = "&";

        /// <summary>
        /// A person between two curved arrows (indicating transfer or monitoring)
        /// </summary>
        public const string MoveCall = "(";
    }
}
