namespace Business.Models
{
    /// <summary>
    /// Values follow member order from 0 and differ from ClientTypeEnum: DesktopKiosk is 5 here,
    /// Kiosk is 1 there.
    /// </summary>
    public enum ClientType
    {
        /// <summary>okunamadi sadece ids</summary>
        NotSelected,
        /// <summary>(MOBİLCİHAZ)</summary>
        MobileUser,
        /// <summary>(ANLIK WEB)</summary>
        WebClient,
        /// <summary>(WEB_PANEL)</summary>
        WebPanel,
        /// <summary>(MOBİL_CLIENT)</summary>
        MobileClient,
        /// <summary>(APP_ANM_CLIENT)</summary>
        DesktopKiosk,
        /// <summary> classroomDesktop</summary>
        classroomDesktop,
        /// <summary>classroomDesktopMobile</summary>
        classroomDesktopMobile
    }
}
