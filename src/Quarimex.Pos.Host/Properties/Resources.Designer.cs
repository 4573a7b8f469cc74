namespace Quarimex.Pos.Host.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (resourceMan == null) {
                    resourceMan = new global::System.Resources.ResourceManager("Quarimex.Pos.Host.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string AbortOperationFailed {
            get {
                return ResourceManager.GetString("AbortOperationFailed", resourceCulture);
            }
        }

        internal static string AmbiguousGuestByCardNumber {
            get {
                return ResourceManager.GetString("AmbiguousGuestByCardNumber", resourceCulture);
            }
        }

        internal static string AnotherCertificateIsBindedToOrder {
            get {
                return ResourceManager.GetString("AnotherCertificateIsBindedToOrder", resourceCulture);
            }
        }

        internal static string AuthorizeOperationFailed {
            get {
                return ResourceManager.GetString("AuthorizeOperationFailed", resourceCulture);
            }
        }

        internal static string BindCardToPhoneFailed {
            get {
                return ResourceManager.GetString("BindCardToPhoneFailed", resourceCulture);
            }
        }

        internal static string BindCardToPhoneFailedCardNumberExists {
            get {
                return ResourceManager.GetString("BindCardToPhoneFailedCardNumberExists", resourceCulture);
            }
        }

        internal static string BindCardToPhoneFailedCardTrackExists {
            get {
                return ResourceManager.GetString("BindCardToPhoneFailedCardTrackExists", resourceCulture);
            }
        }

        internal static string ByCardNumber {
            get {
                return ResourceManager.GetString("ByCardNumber", resourceCulture);
            }
        }

        internal static string ByCardTrack {
            get {
                return ResourceManager.GetString("ByCardTrack", resourceCulture);
            }
        }

        internal static string ByCertificateNumber {
            get {
                return ResourceManager.GetString("ByCertificateNumber", resourceCulture);
            }
        }

        internal static string ByEmail {
            get {
                return ResourceManager.GetString("ByEmail", resourceCulture);
            }
        }

        internal static string ByUserFindFaceId {
            get {
                return ResourceManager.GetString("ByUserFindFaceId", resourceCulture);
            }
        }

        internal static string ByUserPhoneNumber {
            get {
                return ResourceManager.GetString("ByUserPhoneNumber", resourceCulture);
            }
        }

        internal static string CancelPayOperationFailed {
            get {
                return ResourceManager.GetString("CancelPayOperationFailed", resourceCulture);
            }
        }

        internal static string CannotUnbindGuestFromOrder {
            get {
                return ResourceManager.GetString("CannotUnbindGuestFromOrder", resourceCulture);
            }
        }

        internal static string CertificateActivationFailed {
            get {
                return ResourceManager.GetString("CertificateActivationFailed", resourceCulture);
            }
        }

        internal static string CertificateBalanceIsEmpty {
            get {
                return ResourceManager.GetString("CertificateBalanceIsEmpty", resourceCulture);
            }
        }

        internal static string CertificateBelongsToGuestDifferentFromOrder {
            get {
                return ResourceManager.GetString("CertificateBelongsToGuestDifferentFromOrder", resourceCulture);
            }
        }

        internal static string CertificateBindToOrderError {
            get {
                return ResourceManager.GetString("CertificateBindToOrderError", resourceCulture);
            }
        }

        internal static string CertificateIsAlreadyActivated {
            get {
                return ResourceManager.GetString("CertificateIsAlreadyActivated", resourceCulture);
            }
        }

        internal static string CertificateIsAlreadyUsed {
            get {
                return ResourceManager.GetString("CertificateIsAlreadyUsed", resourceCulture);
            }
        }

        internal static string CertificateIsBlocked {
            get {
                return ResourceManager.GetString("CertificateIsBlocked", resourceCulture);
            }
        }

        internal static string CertificateIsBlockedWithReason {
            get {
                return ResourceManager.GetString("CertificateIsBlockedWithReason", resourceCulture);
            }
        }

        internal static string CertificateIsDeleted {
            get {
                return ResourceManager.GetString("CertificateIsDeleted", resourceCulture);
            }
        }

        internal static string CertificateIsExpired {
            get {
                return ResourceManager.GetString("CertificateIsExpired", resourceCulture);
            }
        }

        internal static string CertificateIsNotActivated {
            get {
                return ResourceManager.GetString("CertificateIsNotActivated", resourceCulture);
            }
        }

        internal static string CertificateNotFound {
            get {
                return ResourceManager.GetString("CertificateNotFound", resourceCulture);
            }
        }

        internal static string CertificateProgramNotFound {
            get {
                return ResourceManager.GetString("CertificateProgramNotFound", resourceCulture);
            }
        }

        internal static string CertificateWithNumberNotFound {
            get {
                return ResourceManager.GetString("CertificateWithNumberNotFound", resourceCulture);
            }
        }

        internal static string CheckAndGetComboPriceOperationFailed {
            get {
                return ResourceManager.GetString("CheckAndGetComboPriceOperationFailed", resourceCulture);
            }
        }

        internal static string CheckGuestHasFindFaceIdFailed {
            get {
                return ResourceManager.GetString("CheckGuestHasFindFaceIdFailed", resourceCulture);
            }
        }

        internal static string CheckinOperationFailed {
            get {
                return ResourceManager.GetString("CheckinOperationFailed", resourceCulture);
            }
        }

        internal static string CloseOperationFailed {
            get {
                return ResourceManager.GetString("CloseOperationFailed", resourceCulture);
            }
        }

        internal static string CouponIsDeleted {
            get {
                return ResourceManager.GetString("CouponIsDeleted", resourceCulture);
            }
        }

        internal static string CouponIsUsedInAnotherOrder {
            get {
                return ResourceManager.GetString("CouponIsUsedInAnotherOrder", resourceCulture);
            }
        }

        internal static string CouponNotFound {
            get {
                return ResourceManager.GetString("CouponNotFound", resourceCulture);
            }
        }

        internal static string CouponWasAlreadyActivated {
            get {
                return ResourceManager.GetString("CouponWasAlreadyActivated", resourceCulture);
            }
        }

        internal static string GetAccessTokenFailed {
            get {
                return ResourceManager.GetString("GetAccessTokenFailed", resourceCulture);
            }
        }

        internal static string GetCertificateInfoFailed {
            get {
                return ResourceManager.GetString("GetCertificateInfoFailed", resourceCulture);
            }
        }

        internal static string GetComboPriceOperationFailed {
            get {
                return ResourceManager.GetString("GetComboPriceOperationFailed", resourceCulture);
            }
        }

        internal static string GetComboProductPriceOperationFailed {
            get {
                return ResourceManager.GetString("GetComboProductPriceOperationFailed", resourceCulture);
            }
        }

        internal static string GetPaymentsOperationFailed {
            get {
                return ResourceManager.GetString("GetPaymentsOperationFailed", resourceCulture);
            }
        }

        internal static string GetReferrerInfoFailed {
            get {
                return ResourceManager.GetString("GetReferrerInfoFailed", resourceCulture);
            }
        }

        internal static string GetUserWalletsFailed {
            get {
                return ResourceManager.GetString("GetUserWalletsFailed", resourceCulture);
            }
        }

        internal static string GuestCannotBeOwnReferrer {
            get {
                return ResourceManager.GetString("GuestCannotBeOwnReferrer", resourceCulture);
            }
        }

        internal static string GuestIsDeleted {
            get {
                return ResourceManager.GetString("GuestIsDeleted", resourceCulture);
            }
        }

        internal static string GuestNotFound {
            get {
                return ResourceManager.GetString("GuestNotFound", resourceCulture);
            }
        }

        internal static string GuestWithCardNotFound {
            get {
                return ResourceManager.GetString("GuestWithCardNotFound", resourceCulture);
            }
        }

        internal static string NotEnoughMoneyOnCertificateBalance {
            get {
                return ResourceManager.GetString("NotEnoughMoneyOnCertificateBalance", resourceCulture);
            }
        }

        internal static string NotEnoughMoneyOnUserWalletBalance {
            get {
                return ResourceManager.GetString("NotEnoughMoneyOnUserWalletBalance", resourceCulture);
            }
        }

        internal static string OrderDoesntContainProductsRequiredToActivateCertificate {
            get {
                return ResourceManager.GetString("OrderDoesntContainProductsRequiredToActivateCertificate", resourceCulture);
            }
        }

        internal static string OrderNotFound {
            get {
                return ResourceManager.GetString("OrderNotFound", resourceCulture);
            }
        }

        internal static string OverdraftPayment {
            get {
                return ResourceManager.GetString("OverdraftPayment", resourceCulture);
            }
        }

        internal static string PayOperationFailed {
            get {
                return ResourceManager.GetString("PayOperationFailed", resourceCulture);
            }
        }

        internal static string PickOptimalCombosOperationFailed {
            get {
                return ResourceManager.GetString("PickOptimalCombosOperationFailed", resourceCulture);
            }
        }

        internal static string PosClientProtocolVersionCantBeLower {
            get {
                return ResourceManager.GetString("PosClientProtocolVersionCantBeLower", resourceCulture);
            }
        }

        internal static string PosSettingsDoesNotExist {
            get {
                return ResourceManager.GetString("PosSettingsDoesNotExist", resourceCulture);
            }
        }

        internal static string PosIsStartingUp {
            get {
                return ResourceManager.GetString("PosIsStartingUp", resourceCulture);
            }
        }

        internal static string RefundOperationFailed {
            get {
                return ResourceManager.GetString("RefundOperationFailed", resourceCulture);
            }
        }

        internal static string RegisterGuestFailed {
            get {
                return ResourceManager.GetString("RegisterGuestFailed", resourceCulture);
            }
        }

        internal static string ResetOperationFailed {
            get {
                return ResourceManager.GetString("ResetOperationFailed", resourceCulture);
            }
        }

        internal static string ServiceWasRendered {
            get {
                return ResourceManager.GetString("ServiceWasRendered", resourceCulture);
            }
        }

        internal static string SetGuestFindFaceIdFailed {
            get {
                return ResourceManager.GetString("SetGuestFindFaceIdFailed", resourceCulture);
            }
        }

        internal static string SetGuestFindFaceIdFailedIdExists {
            get {
                return ResourceManager.GetString("SetGuestFindFaceIdFailedIdExists", resourceCulture);
            }
        }

        internal static string SetReferrerFailed {
            get {
                return ResourceManager.GetString("SetReferrerFailed", resourceCulture);
            }
        }

        internal static string SynchronizationIsRequired {
            get {
                return ResourceManager.GetString("SynchronizationIsRequired", resourceCulture);
            }
        }

        internal static string TryGetGuestOperationFailed {
            get {
                return ResourceManager.GetString("TryGetGuestOperationFailed", resourceCulture);
            }
        }

        internal static string UpdateOrderOperationFailed {
            get {
                return ResourceManager.GetString("UpdateOrderOperationFailed", resourceCulture);
            }
        }

        internal static string UserNotFoundWithinSearchScope {
            get {
                return ResourceManager.GetString("UserNotFoundWithinSearchScope", resourceCulture);
            }
        }

        internal static string UserWalletIsDeleted {
            get {
                return ResourceManager.GetString("UserWalletIsDeleted", resourceCulture);
            }
        }

        internal static string UserWalletIsNotActive {
            get {
                return ResourceManager.GetString("UserWalletIsNotActive", resourceCulture);
            }
        }
    }
}
