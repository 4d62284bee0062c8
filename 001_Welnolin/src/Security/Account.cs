/*
 * A domain and user name pair, both replaced together by Set.
 */
namespace Welnolin.Security
{
    public interface Account
    {
        string DomainName { get; }
        string UserName { get; }

        void Set(string domainName, string userName);
    }
}
