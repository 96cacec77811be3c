// Stand-in for the regional on-boarding booking client (Plugin\Authentication.OnBoarding.dll): user and
// password; the bookings go to the local store of ../PrenotazioneASLMI/Bookings.cs.
namespace Authentication.OnBoarding
{
    public class Helper : Bookings.BookingClientBase
    {
        public void SaveCredentialRA(string username, string password)
        {
            Username = username;
            Password = password;
        }
    }
}
