namespace PointManVS.ui
{
    /// <summary>
    /// What an Entry holds, so the platform's autofill service can offer and save it.
    /// </summary>
    public enum AutofillContentType
    {
        None,
        Username,
        Password,
        FirstName,
        LastName,
        EmailAddress,
        PhoneNumber,
        Company
    }
}
