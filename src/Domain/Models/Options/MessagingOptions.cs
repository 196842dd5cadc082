/*
 * Settings for sending SMS and email. Every string stays null until it is set, while email starts
 * on port 465 with SSL on.
 */
#nullable disable
namespace Melvolin.Core.Domain.Models.Options;

public class SMS_OPTIONS
{
    public string FROM_PHONE_NUMBER { get; set; }
    public string API_SECRET { get; set; }
    public string API_KEY { get; set; }
}

public class EMAIL_OPTIONS
{
    public string FROM_EMAIL { get; set; }
    /// <summary>
    /// Port 465 is the standard port for SMTP over implicit TLS, which matches ENABLE_SSL
    /// defaulting to true.
    /// </summary>
    public int PORT { get; set; } = 465;
    public string SERVER { get; set; }
    public string PASSWORD { get; set; }
    public string API_KEY { get; set; }
    public string API_SECRET { get; set; }
    public bool ENABLE_SSL { get; set; } = true;
    public string FROM_DISPLAY_NAME { get; set; }
    public string USER_ID { get; set; }
}
