/*
 * Builds the MAUI app: it runs AppBootstrap.Initialize before creating the builder, then registers
 * App as the root and adds two fonts under their aliases.
 */
using Client.Scripts;

namespace Client
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            AppBootstrap.Initialize();

            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .ConfigureFonts(fonts =>
                {
                    fonts.AddFont(Loc.PrimaryFontFile, Loc.PrimaryFontAlias);
                    fonts.AddFont(Loc.SecondaryFontFile, Loc.SecondaryFontAlias);
                });
            return builder.Build();
        }
    }
}
