namespace RDPConnManager.UI
{
    /// <summary>How the Login dialog presents the master-password field. Resolved by the host from the API Server's state.</summary>
    public enum MasterPasswordMode { New, SetOnLogin, Existing }
}
