using System.Net.Http;
using System.Windows.Media;
using RDPConnManager.Localization;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.Registers;

/// <summary>Pure view translations: status, reason and EKU become localized text, UTC becomes local time, days become words. No network, no state and no UI, so it can be tested on its own.</summary>
public static class RegistryText
{
   /// <summary>Transport, file and server errors that are expected while the screen loads.</summary>
   public static bool IsExpected(Exception ex) => ex is InvalidOperationException ||
                                                  ex is UnauthorizedAccessException or
                                                  NotSupportedException or
                                                  HttpRequestException or
                                                  IOException or
                                                  TaskCanceledException;

   /// <summary>Localized status name.</summary>
   public static string StatusName(CertificateStatus status) => status switch
   {
      CertificateStatus.Active => L.T("certs.status.active"),
      CertificateStatus.RenewalDue => L.T("certs.status.renewalDue"),
      CertificateStatus.Expired => L.T("certs.status.expired"),
      CertificateStatus.Pending => L.T("certs.status.pending"),
      CertificateStatus.Superseded => L.T("certs.status.superseded"),
      CertificateStatus.Revoked => L.T("certs.status.revoked"),
      _ => L.T("certs.status.notYetValid"),
   };

   /// <summary>Status brush: green active, yellow renewal due and not yet valid, red expired and revoked, blue pending, gray otherwise.</summary>
   public static Brush StatusBrush(CertificateStatus status) => status switch
   {
      CertificateStatus.Active => NodeVisuals.BrushOf(0x16, 0xA3, 0x4A),
      CertificateStatus.RenewalDue or CertificateStatus.NotYetValid => NodeVisuals.BrushOf(0xD9, 0x77, 0x06),
      CertificateStatus.Expired or CertificateStatus.Revoked => NodeVisuals.BrushOf(0xDC, 0x26, 0x26),
      CertificateStatus.Pending => NodeVisuals.BrushOf(0x25, 0x63, 0xEB),
      _ => NodeVisuals.BrushOf(0x6B, 0x72, 0x80)
   };

   /// <summary>
   /// Unlisted reasons, including any added later, fall through to the unspecified text rather than
   /// failing.
   /// </summary>
   public static string ReasonName(CertificateRevocationReason reason) => reason switch
   {
      CertificateRevocationReason.KeyCompromise => L.T("certs.reason.keyCompromise"),
      CertificateRevocationReason.CaCompromise => L.T("certs.reason.caCompromise"),
      CertificateRevocationReason.AffiliationChanged => L.T("certs.reason.affiliationChanged"),
      CertificateRevocationReason.Superseded => L.T("certs.reason.superseded"),
      CertificateRevocationReason.CessationOfOperation => L.T("certs.reason.cessationOfOperation"),
      CertificateRevocationReason.CertificateHold => L.T("certs.reason.certificateHold"),
      CertificateRevocationReason.PrivilegeWithdrawn => L.T("certs.reason.privilegeWithdrawn"),
      CertificateRevocationReason.AaCompromise => L.T("certs.reason.aaCompromise"),
      _ => L.T("certs.reason.unspecified"),
   };

   /// <summary>Display name of an EKU. Unknown ones are shown as they are.</summary>
   public static string EkuName(string eku) => eku switch
   {
      "serverAuth" => L.T("certs.eku.serverAuth"),
      "clientAuth" => L.T("certs.eku.clientAuth"),
      "codeSigning" => L.T("certs.eku.codeSigning"),
      "emailProtection" => L.T("certs.eku.emailProtection"),
      "timeStamping" => L.T("certs.eku.timeStamping"),
      "smartcardLogon" => L.T("certs.eku.smartcardLogon"),
      "remoteDesktopAuth" => L.T("certs.eku.remoteDesktop"),
      _ => eku
   };

   /// <summary>Key algorithm with its size or curve in one text.</summary>
   public static string KeyText(CertificateEntry e)
   {
      // No algorithm means nothing to show, so size and curve are ignored even when set.
      if (e.KeyAlgorithm == null)
      {
         return "";
      }

      // A named curve wins over the size, so an entry with both shows only the curve, for example
      // "ECDSA P-256".
      if (e.Curve != null)
      {
         return e.KeyAlgorithm + " " + e.Curve;
      }

      // A size of zero or less is treated as unknown and left off, giving "RSA 2048" or just
      // "RSA".
      return e.KeySize > 0 ? e.KeyAlgorithm + " " + e.KeySize : e.KeyAlgorithm;
   }

   /// <summary>Convert UTC ISO text to a UTC DateTime. Text that cannot be parsed gives null, which leaves the cell blank.</summary>
   public static DateTime? ParseUtc(string iso) =>
      DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
         System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
         out var dt)
         ? DateTime.SpecifyKind(dt, DateTimeKind.Utc)
         : null;

   /// <summary>UTC ISO text as a local date.</summary>
   public static string LocalDate(string iso) => ParseUtc(iso)?.ToLocalTime().ToString("d") ?? "";

   /// <summary>UTC ISO text as a local date and time to the minute.</summary>
   public static string LocalDateTime(string iso) => ParseUtc(iso)?.ToLocalTime().ToString("g") ?? "";

   /// <summary>Days left until expiry, or days since it, as words.</summary>
   public static string DaysText(int? days) => days switch
   {
      null => "",
      < 0 => L.N("certs.days.ago", -days.Value),
      0 => L.T("certs.days.today"),
      _ => L.N("certs.days.left", days.Value)
   };


   /// <summary>
   /// Group and team sources carry a name in the text; a missing name becomes an empty string so
   /// the format still fills.
   /// </summary>
   public static string SourceName(AccessReviewItem item) => item.Source switch
   {
      AccessSourceKind.Assignment => L.T("certs.review.source.assignment"),
      AccessSourceKind.Group => L.F("certs.review.source.group", ("name", item.SourceName ?? "")),
      AccessSourceKind.Team => L.F("certs.review.source.team", ("name", item.SourceName ?? "")),
      _ => L.T("certs.review.source.grant")
   };

   /// <summary>
   /// Any decision other than keep or revoke reads as pending.
   /// </summary>
   public static string DecisionName(AccessReviewDecision decision) => decision switch
   {
      AccessReviewDecision.Keep => L.T("certs.review.decision.keep"),
      AccessReviewDecision.Revoke => L.T("certs.review.decision.revoke"),
      _ => L.T("certs.review.decision.pending")
   };

   /// <summary>
   /// Every state that is neither open nor completed is shown as cancelled.
   /// </summary>
   public static string ReviewStateName(AccessReviewState state) => state switch
   {
      AccessReviewState.Open => L.T("certs.review.state.open"),
      AccessReviewState.Completed => L.T("certs.review.state.completed"),
      _ => L.T("certs.review.state.cancelled")
   };

   /// <summary>
   /// Unknown result codes give an empty string, which leaves the cell blank instead of showing the
   /// raw code.
   /// </summary>
   public static string ResultName(string result) => result switch
   {
      "revoked" => L.T("certs.review.result.revoked"),
      "alreadyGone" => L.T("certs.review.result.alreadyGone"),
      "sameSource" => L.T("certs.review.result.sameSource"),
      _ => ""
   };
}
