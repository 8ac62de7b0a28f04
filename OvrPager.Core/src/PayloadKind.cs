/*
 * Three constant strings naming payload kinds: voice, contact request and text.
 */
namespace OvrPager.Core;

public static class PayloadKind
{
    public const string Voice = "voice";
    public const string ContactReq = "contact-req";
    public const string Text = "text";
}
