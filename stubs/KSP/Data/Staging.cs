// Stand-in for the game's assembly (Assembly-CSharp): a part's stage icon holder (VStackIcon) and the icon (StageIcon); the staging list draws nothing.
namespace KSP.UI.Screens {
    public class StageIcon {
    }
}

public class VStackIcon {
    public Part part;
    private KSP.UI.Screens.StageIcon icon;

    public VStackIcon(Part part) {
        this.part = part;
    }

    // The icon in the staging list, null while the part has none.
    public KSP.UI.Screens.StageIcon StageIcon {
        get { return icon; }
    }

    public void CreateIcon() {
        if (icon == null) icon = new KSP.UI.Screens.StageIcon();
    }

    public void RemoveIcon(bool destroyIcon) {
        icon = null;
    }
}
