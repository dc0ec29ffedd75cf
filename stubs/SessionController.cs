// Stand-in for the account's billed session: the billing service it belongs to is not here, so
// mj() does nothing.
public sealed class SessionController
{
    public void mj()
    {
    }
}
