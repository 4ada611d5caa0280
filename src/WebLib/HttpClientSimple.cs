/*
 * The Worker's HTTP client. The Worker only constructs it and keeps it; no call is made through it
 * yet, so it holds no members.
 */


namespace WebLib
{
public class HttpClientSimple
{
}

}
