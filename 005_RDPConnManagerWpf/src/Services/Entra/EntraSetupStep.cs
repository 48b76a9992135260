namespace RDPConnManager.Wpf.Services.Entra;

/// <summary>The steps of the Entra auto-setup, in the order they run.</summary>
public enum EntraSetupStep { SignIn, Tenant, App, Api, Principal, Certificate, Consent, Save, Test, DataKey }

/// <summary>Where a step of the auto-setup stands.</summary>
public enum EntraStepState { Pending, Running, Done, Skipped, Failed }
