/*
 * Lists screen identifiers whose implicit values start at zero, so reordering renumbers them.
 */
namespace OvrPager.Client.Ui;

public enum Screen
{
    Main,
    Menu,
    FriendCode,
    Settings,
    Profile,
    Contacts,
}
