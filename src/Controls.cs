/*
 * Custom-drawn WinForms controls that paint themselves with GDI+ using the sizing, font, color and
 * rounded-path helpers from Ui. Each control turns on user painting and double buffering, keeps
 * hover (and for buttons, press) state in private flags, and calls Invalidate whenever that state
 * changes so OnPaint redraws from the flags. Buttons and cards first clear to the parent's back
 * color and then fill a rounded path, so the cut-off corners match whatever is behind them.
 * Progress animates an indeterminate bar from a timer that runs only while Running is true.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
class FlatButton : Button {
   /// <summary>
   /// Primary defaults to true, so the Danger look only appears when Primary is set to false.
   /// Leaving the control clears both hover and down, so a press dragged off the button is not left
   /// drawn as pressed.
   /// </summary>
   public bool Primary=true,Danger; private bool hover,down;
   public FlatButton(){SetStyle(ControlStyles.UserPaint|ControlStyles.SupportsTransparentBackColor|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;ForeColor=Color.White;Font=Ui.Font(9.75f,true);Cursor=Cursors.Hand;Height=Ui.S(36);}
   protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}protected override void OnMouseLeave(EventArgs e){hover=false;down=false;Invalidate();base.OnMouseLeave(e);}protected override void OnMouseDown(MouseEventArgs e){down=true;Invalidate();base.OnMouseDown(e);}protected override void OnMouseUp(MouseEventArgs e){down=false;Invalidate();base.OnMouseUp(e);}protected override void OnEnabledChanged(EventArgs e){Cursor=Enabled?Cursors.Hand:Cursors.Default;Invalidate();base.OnEnabledChanged(e);}
   /// <summary>
   /// The half-pixel offset and 1.5 shrink keep the antialiased edge inside the client area, and a
   /// pressed button shrinks another 0.6 on each side. The fill is dark gray when disabled,
   /// otherwise blurple (darker on hover) for Primary, otherwise translucent red with a red outline
   /// for a hovered Danger button, or the secondary colors.
   /// </summary>
   protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;Ui.Quality(g);g.Clear(Parent!=null?Parent.BackColor:Ui.Background);var r=new RectangleF(.5f,.5f,Width-1.5f,Height-1.5f);if(down)r.Inflate(-.6f,-.6f);using(var p=Ui.Rounded(r,Ui.S(8))){if(!Enabled){using(var b=new SolidBrush(Color.FromArgb(44,46,52)))g.FillPath(b,p);}else if(Primary){using(var b=new SolidBrush(hover?Color.FromArgb(71,82,196):Ui.Blurple))g.FillPath(b,p);}else{var c=Danger&&hover?Color.FromArgb(70,Ui.Red):(hover?Ui.SecondaryHover:Ui.Secondary);using(var b=new SolidBrush(c))g.FillPath(b,p);if(Danger&&hover)using(var pen=new Pen(Color.FromArgb(150,Ui.Red)))g.DrawPath(pen,p);}}
    // Text turns gray when disabled and pale red for a hovered Danger button.
    var txt=Enabled?(Danger&&hover?Color.FromArgb(255,160,162):ForeColor):Color.FromArgb(120,124,132);TextRenderer.DrawText(g,Text,Font,ClientRectangle,txt,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);}
}
class WindowButton : Control {
   /// <summary>
   /// Close selects the X glyph and red hover; otherwise a single horizontal stroke is drawn.
   /// </summary>
   public bool Close;private bool hover;public WindowButton(){SetStyle(ControlStyles.UserPaint|ControlStyles.SupportsTransparentBackColor|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);BackColor=Color.Transparent;Size=Ui.Z(40,32);Cursor=Cursors.Hand;}
   protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}
   /// <summary>
   /// The stroke is 1.3 times Ui.Scale but at least 1.2 px, so a scale of 2 gives 2.6. Each arm
   /// reaches Ui.S(5) from the center.
   /// </summary>
   protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;Ui.Quality(g);if(hover)using(var p=Ui.Rounded(new RectangleF(2,2,Width-4,Height-4),Ui.S(6)))using(var b=new SolidBrush(Close?Color.FromArgb(220,Ui.Red):Color.FromArgb(50,255,255,255)))g.FillPath(b,p);float cx=Width/2f,cy=Height/2f,s=Ui.S(5);using(var pen=new Pen(Color.FromArgb(hover?255:210,255,255,255),Math.Max(1.2f,Ui.Scale*1.3f))){if(Close){g.DrawLine(pen,cx-s,cy-s,cx+s,cy+s);g.DrawLine(pen,cx-s,cy+s,cx+s,cy-s);}else g.DrawLine(pen,cx-s,cy,cx+s,cy);}}
}
class Hero : Control {
   public Hero(){SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);}
   /// <summary>
   /// 26/1440 of the image width is cropped from each side, so a 1440-px image loses 26 px per
   /// side. The rest is scaled to the full control width, keeping its aspect, and placed so its
   /// bottom 5% hangs below the control. A translucent background-colored wash then dims it.
   /// Without the image, only the background and fade are drawn.
   /// </summary>
   protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;Ui.Quality(g);var r=ClientRectangle;g.Clear(Ui.Background);var img=Ui.Picture("banner.jpg");if(img!=null){float inset=img.Width*26f/1440f;var src=new RectangleF(inset,0,img.Width-inset*2,img.Height);float destH=r.Width*src.Height/src.Width;g.DrawImage(img,new RectangleF(0,r.Height-destH*.95f,r.Width,destH),src,GraphicsUnit.Pixel);using(var b=new SolidBrush(Color.FromArgb(40,Ui.Background)))g.FillRectangle(b,r);}
    // The lower third blends from transparent into the solid background.
    Fade(g,r.Width,(int)(r.Height*.66f),r.Height,0,255);}
   /// <summary>
   /// One 1-px row is filled per y, with t sampled at the row center and eased by smoothstep. For
   /// y0=0, y1=10, the first row gets t=0.05, eased to 0.00725, giving alpha 2. Zero-alpha rows are
   /// skipped. Antialiasing is switched off so rows meet without seams, then restored.
   /// </summary>
   private static void Fade(Graphics g,int width,int y0,int y1,int from,int to){var mode=g.SmoothingMode;g.SmoothingMode=SmoothingMode.None;for(int y=y0;y<y1;y++){float t=(y-y0+.5f)/(y1-y0);t=t*t*(3-2*t);int a=(int)Math.Round(from+(to-from)*t);if(a<=0)continue;using(var b=new SolidBrush(Color.FromArgb(Math.Min(255,a),Ui.Background)))g.FillRectangle(b,0,y,width,1);}g.SmoothingMode=mode;}
}
class Card : Panel {
   /// <summary>
   /// Only the default card color changes on hover; a custom Fill stays the same whether hovered or
   /// not.
   /// </summary>
   public string Title="",Subtitle="",Status="";public string Icon;public Color StatusColor=Ui.Muted;public Color Fill{get{return fill;}set{fill=value;BackColor=hover&&value==Ui.CardColor?Ui.CardHover:value;}}private Color fill=Ui.CardColor;private bool hover;
   public Card(){SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);BackColor=Fill;}
   /// <summary>
   /// Moving onto a child raises MouseLeave on the card, so hover is cleared only if the cursor has
   /// really left the client area.
   /// </summary>
   protected override void OnMouseEnter(EventArgs e){SetHover(true);base.OnMouseEnter(e);}protected override void OnMouseLeave(EventArgs e){if(!ClientRectangle.Contains(PointToClient(Cursor.Position)))SetHover(false);base.OnMouseLeave(e);}
   /// <summary>
   /// Children forward their enter and leave events, so hovering a child keeps the card
   /// highlighted.
   /// </summary>
   protected override void OnControlAdded(ControlEventArgs e){e.Control.MouseLeave+=delegate{if(!ClientRectangle.Contains(PointToClient(Cursor.Position)))SetHover(false);};e.Control.MouseEnter+=delegate{SetHover(true);};base.OnControlAdded(e);}
   /// <summary>
   /// Children are invalidated too, because their look may depend on the card's BackColor.
   /// </summary>
   private void SetHover(bool value){if(hover==value)return;hover=value;BackColor=hover&&Fill==Ui.CardColor?Ui.CardHover:Fill;foreach(Control c in Controls)c.Invalidate();Invalidate();}
   protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;Ui.Quality(g);g.Clear(Parent!=null?Parent.BackColor:Ui.Background);var r=new RectangleF(.5f,.5f,Width-1.5f,Height-1.5f);using(var p=Ui.Rounded(r,Ui.S(14))){using(var b=new SolidBrush(BackColor))g.FillPath(b,p);using(var pen=new Pen(Color.FromArgb(hover?34:18,255,255,255)))g.DrawPath(pen,p);}
    // A 44-px icon is vertically centered, and the text column moves right of it.
    float x=Ui.S(20);var logo=Icon!=null?Ui.Picture(Icon):null;if(logo!=null){var m=new RectangleF(Ui.S(18),(Height-Ui.S(44))/2f,Ui.S(44),Ui.S(44));g.DrawImage(logo,m);x=m.Right+Ui.S(16);}
    // With a subtitle or status, the title starts 23 px above center to leave room for the chip
    // below; otherwise it starts 11 px above center so the single line sits centered. The subtitle
    // goes 8 px after the measured title width.
    bool hasMeta=Status.Length>0||Subtitle.Length>0;float y=hasMeta?Height/2f-Ui.S(23):Height/2f-Ui.S(11);using(var titleFont=Ui.Font(12,true)){TextRenderer.DrawText(g,Title,titleFont,new Point((int)x,(int)y),Ui.Strong,TextFormatFlags.NoPadding);if(Subtitle.Length>0){var size=TextRenderer.MeasureText(g,Title,titleFont,Size.Empty,TextFormatFlags.NoPadding);using(var small=Ui.Font(9,false))TextRenderer.DrawText(g,Subtitle,small,new Point((int)x+size.Width+Ui.S(8),(int)y+Ui.S(5)),Ui.Faint,TextFormatFlags.NoPadding);}}
    // The pill is 30 px wider than the text and 22 px tall, with a radius of half its height. The
    // 7-px dot sits at 10 px and the text at 22 px.
    if(Status.Length>0){using(var f=Ui.Font(8.75f,true)){var sz=TextRenderer.MeasureText(g,Status,f,Size.Empty,TextFormatFlags.NoPadding);var chip=new RectangleF(x,y+Ui.S(28),sz.Width+Ui.S(30),Ui.S(22));using(var p=Ui.Rounded(chip,chip.Height/2))using(var b=new SolidBrush(Color.FromArgb(38,StatusColor)))g.FillPath(b,p);using(var b=new SolidBrush(StatusColor))g.FillEllipse(b,chip.X+Ui.S(10),chip.Y+chip.Height/2-Ui.S(3.5f),Ui.S(7),Ui.S(7));TextRenderer.DrawText(g,Status,f,new Point((int)chip.X+Ui.S(22),(int)(chip.Y+(chip.Height-sz.Height)/2)),ControlPaint.Light(StatusColor,.35f),TextFormatFlags.NoPadding);}}}
}
class Progress : Control {
   /// <summary>
   /// At 16 ms per tick the offset rises 0.012 per tick and wraps at 1.6, so one cycle takes about
   /// 134 ticks, roughly 2.1 s.
   /// </summary>
   private readonly Timer timer = new Timer{Interval=16}; private float offset;
   public Progress(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);Height=Ui.S(4);Visible=false;timer.Tick+=delegate{offset=(offset+.012f)%1.6f;Invalidate();};}
   /// <summary>
   /// Every set resets the offset, so the animation restarts even when the value is unchanged.
   /// </summary>
   public bool Running{get{return timer.Enabled;}set{Visible=value;timer.Enabled=value;offset=0;}}
   protected override void Dispose(bool disposing){if(disposing)timer.Dispose();base.Dispose(disposing);}
   /// <summary>
   /// The segment is 35% of the width and its left edge is (offset−0.35)·Width. With a width of 200
   /// at offset 0.5 it spans 30–100. Past offset 1.35 it is fully off to the right until the wrap,
   /// which gives a pause. Slivers of 1 px or less are skipped.
   /// </summary>
   protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;Ui.Quality(g);g.Clear(Ui.Background);var bar=new RectangleF(0,0,Width-1,Height-1);using(var p=Ui.Rounded(bar,Height/2f))using(var b=new SolidBrush(Color.FromArgb(40,255,255,255)))g.FillPath(b,p);float size=Width*.35f;float left=(offset-.35f)*Width;var seg=new RectangleF(Math.Max(0,left),0,Math.Min(Width,left+size)-Math.Max(0,left),Height-1);if(seg.Width<=1)return;using(var p=Ui.Rounded(seg,Height/2f))using(var b=new SolidBrush(Ui.Blurple))g.FillPath(b,p);}
}
