namespace CraftSettings {
    /// <summary>
    /// Text of a numeric field while it is being typed.
    /// </summary>
    public static class NumericDraft {
        public static string Display(string value) { return value ?? ""; }

        /// <summary>
        /// Keeps typed when PropertyOverrides.TryNumber reads it, or when it is the start of such a
        /// number ("", "-", ".", "1.", "1e", "1e-"); otherwise the previous text stays. A start is
        /// text that becomes a number once a digit is added.
        /// </summary>
        public static string Filter(string previous, string typed) {
            if (typed == null) return previous ?? "";
            double number;
            if (typed.Trim().Length == 0 || PropertyOverrides.TryNumber(typed, out number)
                || PropertyOverrides.TryNumber(typed + "0", out number)) return typed;
            return previous ?? "";
        }
    }
}
