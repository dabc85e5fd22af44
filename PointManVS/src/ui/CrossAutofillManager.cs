namespace PointManVS.ui
{
    /// <summary>
    /// The platform's autofill service, reached through DependencyService.
    /// </summary>
    public interface CrossAutofillManager
    {
        /// <summary>
        /// Ends the current autofill context so the entered values may be saved.
        /// </summary>
        void Commit();
    }
}
