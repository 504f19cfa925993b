using System;
using Microsoft.Win32;

namespace BradeZo
{
    // Configuración de servidor.
    static class Config
    {
        /// <summary>
        /// Base URL of the guard server, for the session and for the update query and download;
        /// Query and Download accept a trailing slash. The BRADEZO_SERVER environment variable
        /// points it elsewhere (e.g. a local test server).
        /// </summary>
        public static readonly string ServerUrl = Environment.GetEnvironmentVariable("BRADEZO_SERVER") ?? "https://guard-server.example";   // sede
        public const string DiscordInvite = "https://discord.gg/invite-placeholder";

        // Clave pública RSA (XML) para verificar actualizaciones firmadas.
        // Sin ella no hay auto-actualización.
        public const string UpdateKey = "<RSAKeyValue><Modulus>x1ipFn0fQmN19cD6nUWm5jcyIYPBxR4MHU3UituoBcNJ34tTuy9HFPHmiUNzly0+jQ9++lRbpo49KRyup2CqAGIB8ZWQhlzacbIKcXsSzLvCQMq+uyArAh0aQW2co4sCHO/cz8fK+7EHw3hi+tXyH2aV6V9YKFwf2f7ZOI256AyAZdHbNOoLxJanzn6Mo0ATQuCab+A9DNsnjO0CpXD4j1RnEXZW4CCw1gADBtXDhnHiryAErirz+DAdZL5vuzTLk1cgFzrFAsBr7STfSh4vgRO0osJ+zeLEI4xv2m128E4IczXyzmecjNPf+iaxzepr+WKrX8XmzCBy8g8RaQ4W4XpMhjqMrko4LEyM1nydSC3H4JLdaLr61XXsf7zETNqrPWHKr02Clf8l0mGhWFXK/p4lrMdhAuK/4kZHyAMc84fHRNlSR4Mjc2/TpHOzxqwnTW74yc+thnBI2zOEZw735vojA9YRVflsQPqH9G+fN6mTbmcdhlfAkveUf+2APG9x</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
