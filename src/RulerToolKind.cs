namespace CraftSettings {
    /// <summary>
    /// The int codes stored in ModuleCraftRulerMarker.tool. Protractor is the older angle whose
    /// vertex is endpoint 0; Angle is the three-pin angle whose vertex is endpoint 1.
    /// </summary>
    public enum RulerToolKind { Ruler = 0, Protractor = 1, Angle = 2, CircleCenterMount = 3 }
}
