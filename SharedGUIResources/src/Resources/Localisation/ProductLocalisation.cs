namespace SharedGUIResources.Resources.Localisation
{
    /// <summary>
    /// The single spell screen's HTML export: Header (with {TEMPLATE_ADDITIONAL_STYLES}), then Body
    /// (with {TEMPLATE_EPISODES}) holding one Episode block per episode. Cells of fields in error
    /// have class errorField, of fields with a warning warnField.
    /// </summary>
    public static class ProductLocalisation
    {
        public const string SingleSpell_HTML_Header =
@"<!DOCTYPE html>
<html>
<head>
<meta charset=""utf-8"">
<title>Single spell</title>
<style>
body { font-family: Arial, sans-serif; font-size: 10pt; }
table { border-collapse: collapse; margin-bottom: 8px; }
th, td { border: 1px solid #999; padding: 2px 6px; text-align: left; vertical-align: top; white-space: pre-wrap; }
.errorField { background-color: #f4c7c3; }
.warnField { background-color: #fce8b2; }
{TEMPLATE_ADDITIONAL_STYLES}
</style>
</head>
";

        public const string SingleSpell_HTML_Body =
@"<body>
<h1>Single spell</h1>
{TEMPLATE_EPISODES}
</body>
</html>
";

        public const string SingleSpell_HTML_Episode =
@"<h2>{TEMPLATE_EPISODE_NAME}</h2>
<table class=""inputFields""><tr><th colspan=""3"">Input</th></tr>{TEMPLATE_INPUTFIELDS}</table>
<table class=""episodeFields""><tr><th colspan=""3"">Episode output</th></tr>{TEMPLATE_OUTPUT_EPISODEFIELDS}</table>
<table class=""spellFields""><tr><th colspan=""3"">Spell output</th></tr>{TEMPLATE_OUTPUT_SPELLFIELDS}</table>
<table class=""tariffFields""><tr><th colspan=""3"">Tariff</th></tr>{TEMPLATE_OUTPUT_TARIFFFIELDS}</table>
";

        /// <summary>Hides the spell output tables.</summary>
        public const string SingleSpell_HTML_NoSpellStyle = ".spellFields { display: none; }\r\n";

        /// <summary>Hides the tariff tables.</summary>
        public const string SingleSpell_HTML_NoTariffStyle = ".tariffFields { display: none; }\r\n";
    }
}
