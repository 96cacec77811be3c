using Newtonsoft.Json.Serialization;

namespace App.Vaccination.Export
{
    /// <summary>Handlers shared by every export, created once.</summary>
    internal sealed class CachedDelegates
    {
        public static readonly CachedDelegates Instance = new CachedDelegates();

        /// <summary>Marks a deserialization error handled, so reading goes on with what it has.</summary>
        public void OnSerializationErrorSuppressed(object sender, ErrorEventArgs args)
        {
            args.ErrorContext.Handled = true;
        }
    }
}
