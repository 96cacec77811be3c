// Stand-in for the booking client of the local health authority (Plugin\PrenotazioneASLMI.dll): user,
// password, PIN and proxy; the bookings go to the local store of Bookings.cs.
using System.Net;

namespace Cup.PrenotazioneASLMI.WebApi
{
    public class Helper : Bookings.BookingClientBase
    {
        public string Pincode { get; set; }
        public WebProxy Proxy { get; set; }

        public void SaveCredential(string username, string password, string pincode, WebProxy proxy)
        {
            Username = username;
            Password = password;
            Pincode = pincode;
            Proxy = proxy;
        }

        protected override string Refusal()
        {
            return string.IsNullOrEmpty(Pincode) ? "Unauthorized: PIN mancante" : base.Refusal();
        }
    }
}
