/*
 * At load time a bootstrap installs the resource editor safety, property override and KAL delay
 * link hooks, and logs an error when either flagged hook reports it is not ready. The static
 * helpers hold the logic behind a reference image window. They clamp width changes, lay out
 * property rectangles from top to bottom and keep the window on screen. They also map image names
 * into the mod's image folder and gather the parts that must be removed along with reference
 * parts.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq; using UnityEngine; using UnityEngine.UI;
namespace CraftSettings
{[KSPAddon(KSPAddon.Startup.Instantly,true)]
public sealed class PropertyOverridesBootstrap:MonoBehaviour
{void Awake()
{ResourceEditorSafety.Install();
 if(!ResourceEditorSafety.Ready)
     Debug.LogError("[CraftSettings] Resource editor safety: "+ResourceEditorSafety.Error);
 // Installation goes on even if the safety hook failed; only the log entry above records that
 // failure.
 PropertyOverrides.Install();
 KalDelayLinks.Install();
 if(!KalDelayLinks.Ready)
     Debug.LogError("[CraftSettings] KAL delay links: "+KalDelayLinks.Error);
}}
public static class ReferenceImageMath
{
    /// <summary>
    /// Additive step: a non-finite width falls back to 2 and a non-finite delta to 0. For example,
    /// width 9999.5 with delta 1 gives 10000.
    /// </summary>
    public static float StepWidth(float width, float delta)
    {
        if(float.IsNaN(width)||float.IsInfinity(width))
            width=2f;
        if(float.IsNaN(delta)||float.IsInfinity(delta))
            delta=0f;
        // The sum is taken in double before clamping to the range 0.01 to 10000.
        return (float)Math.Max(.01,Math.Min(10000d,(double)width+delta));
    }
    /// <summary>
    /// Exponential change: at full dial the width doubles every half second, so width 4, dial 1 and
    /// 0.5 seconds give 8. Negative seconds count as zero.
    /// </summary>
    public static float NextWidth(float width, float dial, float seconds)
    {
        if(float.IsNaN(width)||float.IsInfinity(width)) width=2f;
        double clampedDial=Math.Max(-1,Math.Min(1,dial));
        double v=width*Math.Pow(2,clampedDial*2*Math.Max(0,seconds));
        return (float)Math.Max(.01,Math.Min(10000,v));
    }
}
public static class ReferenceWindowLayout
{
    public const float ListHeight=324f;
    /// <summary>
    /// Rows are 28 tall and advance 34, starting at y 44. Model mode adds four slice buttons and a
    /// length row.
    /// </summary>
    public static ReferencePropertyRects Properties(float width, float fileHeight, bool model, float messageHeight)
    {
        float left=14,lw=Mathf.Max(1,width-28),y=44;
        var r=new ReferencePropertyRects();
        r.File=new Rect(left,y,lw,Mathf.Max(20,fileHeight));
        y=r.File.yMax+6;
        float sliceWidth,sliceX;
        if(model)
        {
            // Four buttons with three 6-pixel gaps (18 in total), each at most 28 wide and
            // right-aligned. For width 300, lw is 272 and sliceX is 14+272-130=156.
            sliceWidth=Mathf.Min(28f,Mathf.Max(1,(lw-18)/4));
            sliceX=left+lw-(sliceWidth*4+18);
            r.SliceUndo=new Rect(sliceX,y,sliceWidth,28);
            r.SliceRedo=new Rect(sliceX+sliceWidth+6,y,sliceWidth,28);
            r.SliceRestore=new Rect(sliceX+(sliceWidth+6)*2,y,sliceWidth,28);
            r.Texture=new Rect(sliceX+(sliceWidth+6)*3,y,sliceWidth,28);
            y+=36;
        }
        float available=Mathf.Max(1,lw-16),labelW=Mathf.Min(84,available*.38f);
        float button=22;
        float controlX=left+8+labelW+6;
        float valueW=Mathf.Max(1,available-labelW-6);
        // sizeY records the card's top before the 8-pixel padding, so SizeCard can later enclose
        // every size row.
        float sizeY=y;y+=8;
        r.DialLabel=new Rect(left+8,y,labelW,28);
        r.Shrink=new Rect(controlX,y+3,button,button);
        r.Grow=new Rect(left+8+available-button,y+3,button,button);
        // The dial fills the space between Shrink and Grow, with a 4-pixel margin on each side.
        r.Dial=new Rect(r.Shrink.xMax+4,y,Mathf.Max(1,r.Grow.x-r.Shrink.xMax-8),28);
        y+=34;
        r.WidthLabel=new Rect(left+8,y,labelW,28);
        r.Width=new Rect(controlX,y,Mathf.Max(1,valueW-button),28);
        r.WidthUnit=new Rect(left+8+available-18,y,18,28);
        y+=34;
        if(model)
        {
            r.LengthLabel=new Rect(left+8,y,labelW,28);
            r.LengthValue=new Rect(controlX,y,r.Width.width,28);
            r.LengthUnit=new Rect(r.WidthUnit.x,y,r.WidthUnit.width,28);
            y+=34;
        }
        r.HeightLabel=new Rect(left+8,y,labelW,28);
        r.HeightValue=new Rect(controlX,y,r.Width.width,28);
        r.HeightUnit=new Rect(r.WidthUnit.x,y,r.WidthUnit.width,28);
        y+=34;
        r.SizeCard=new Rect(left,sizeY,lw,y-sizeY);
        y+=8;
        r.OpacityCard=new Rect(left,y,lw,44);
        r.OpacityLabel=new Rect(left+8,y+8,labelW,28);
        r.Opacity=new Rect(controlX,y+8,valueW,28);
        y=r.OpacityCard.yMax;
        if(messageHeight>0)
        {
            y+=6;
            r.Message=new Rect(left,y,lw,messageHeight);
            y+=messageHeight;
        }
        // The total height adds a 12-pixel bottom margin, so callers can size the window from it.
        r.Height=y+12;
        return r;
    }
    public static Rect Fit(Rect window, float width, float height, float screenWidth, float screenHeight)
    {
        // The size is clamped first, keeping a 16-pixel screen margin, and the position is then
        // clamped so the whole window stays visible.
        width=Mathf.Min(Mathf.Max(1,width),Mathf.Max(1,screenWidth-16));
        height=Mathf.Min(Mathf.Max(1,height),Mathf.Max(1,screenHeight-16));
        return new Rect(Mathf.Clamp(window.x,0,Mathf.Max(0,screenWidth-width)),
            Mathf.Clamp(window.y,0,Mathf.Max(0,screenHeight-height)),width,height);
    }
}
public static class ImageFiles
{
    public static string Folder { get { return Path.Combine(ModPaths.Folder,"image"); } }
    public static bool Supported(string path)
    {
        string e=Path.GetExtension(path);
        return string.Equals(e,".png",StringComparison.OrdinalIgnoreCase) ||
            string.Equals(e,".jpg",StringComparison.OrdinalIgnoreCase) ||
            string.Equals(e,".jpeg",StringComparison.OrdinalIgnoreCase);
    }
    public static string Resolve(string name)
    {
        // A name equals its GetFileName only when it has no directory part, so names that try to
        // reach outside the folder are rejected.
        if(string.IsNullOrEmpty(name)||name!=Path.GetFileName(name)||!Supported(name))
            throw new IOException("JPG/PNG 파일 이름을 확인하세요.");
        return Path.Combine(Folder,name);
    }
}
public static class ReferenceRemovalSafety
{
    /// <summary>
    /// Breadth-first search from the reference parts. Links come from the children callback and
    /// from any part whose parent is the current item. Any linked part that fails helper aborts
    /// with false and leaves removal partly filled. The starting reference parts are never checked
    /// by helper.
    /// </summary>
    public static bool TryCollect<T>(T[] parts, Func<T,bool> reference, Func<T,bool> helper,
        Func<T,IEnumerable<T>> children, Func<T,T> parent, out HashSet<T> removal) where T:class
    {
        removal=new HashSet<T>(parts.Where(p=>p!=null&&reference(p)));
        var work=new Queue<T>(removal);
        while(work.Count>0)
        {
            T item=work.Dequeue();
            var links=children(item).Concat(parts.Where(p=>p!=null&&EqualityComparer<T>.Default.Equals(parent(p),item))).Distinct();
            foreach(var child in links)
            {
                if(child==null) continue;
                if(!helper(child)) return false;
                if(removal.Add(child)) work.Enqueue(child);
            }
        }
        return true;
    }
}
}
