/*
 * Electronic ID providers; zero is Unknown and BankID is 1.
 */
namespace Welnolin.LanbeNo.Security
{
public enum EIDProvider
{
	Unknown = 0,
	BankID = 1
}

}
