/// <summary>
/// Release constants used by Integrity.Open: the base64 modulus and exponent of the RSA public key
/// that must verify the manifest signature, the identity line the expected manifest starts with,
/// and the exact set of archive entry names, all of which must each appear exactly once.
/// </summary>
internal static class ReleasePin {
    internal const string Modulus = "sxkSxrpy1tai2S3HrUPatShY4s5miZRPn0LOUO9vKv/dNLrRJ16dikpFalX8Vd1XpmvJOPDVqe1T63ZW7mHRAP+Q1G4Jfho8QByR1yeSAatwwQEReBn0XHKAlS9Osz/3Rhg1bTu874WqoXC3+WtvyYjOE9iPd2gCDiaqMu1vJ+zT/IPWM65JgV4Go5EKmty8pX3aTBDtRSZQXH3M1lDW5CcpYYJm3tDtye8X9ZTZfe76solgkvZlZawcYvMul4GirCDZ15r3M4UQJfv2AolxjVJ1TACyJz56dxp6D1zs76h4yWf+STvBrsU5vsl1u8NaB13ZHr6w+K8e6ELz41cALv0gMl7cKOD6zEbm/yhWY+8+Rzfsl6zotkhVKVY3p65nC/9Dk7X4pvCLA67Jf6NGNkiVsR9NVjPDFCVdJbBr9BrhH3todw4osqU571+KSQlRm4PqKzeMqdBGpTKWtl02NlgdH1NsVbOv4Ek1RECPYetZ1XVEbE/GqJSf9ZNeMG3x";
    internal const string Exponent = "AQAB";
    internal const string Identity = "Krithmourn Windows r3 2.2.0 0b83122d043096ee3cbb78b0b09ca7162407481664879c13d976c264995c9bb6";
    internal static readonly string[] Assets = new string[] {
        "assets/index-BUtmMSaQ.js", "assets/index-C5PRXiV8.css", "assets/three-Uhlcn7m3.js", "build-meta.json",
        "control.png", "index.html"
    };
}
