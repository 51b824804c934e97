/*
 * Holds the launcher's shared look and the file lists it checks against: default layout
 * rectangles, colour sets for the auth, news, file-check ("Rip"), options ("Prefs") and
 * server-status views, and the required, forbidden and minimum-size game files. Small data classes
 * carry widget images, news entries, file-check rows, resolutions and options snapshots. The three
 * skinned options-page controls all take their images from PrefsSkin and fall back to simpler
 * images or flat fills when a key yields null. PrefsSelect opens its list as a separate panel on
 * the owner's _prefsHost and records itself in the owner's _prefsOpenSelect, so the owner can find
 * and close it. PrefsCheck and PrefsVScroll raise their change events only when the value actually
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace WindowsFormsApplication31
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Pixel rectangles given as (x, y, width, height); for example, the logo spans x 16 to 226
        /// and y 8 to 126.
        /// </summary>
        private static readonly Rectangle LogoRect = new Rectangle(16, 8, 210, 118);
        private static readonly Rectangle DefaultNewsFrame = new Rectangle(16, 100, 716, 358);
        private static readonly Rectangle DefaultAuth = new Rectangle(189, 487, 232, 62);
        private static readonly Rectangle DefaultCopyrightFrame = new Rectangle(36, 560, 580, 20);
        private static readonly Rectangle DefaultLangFrame = new Rectangle(620, 562, 100, 18);

        private static readonly Color AuthLabelColor = Color.FromArgb(127, 203, 170);
        private static readonly Color AuthTextColor = Color.FromArgb(210, 158, 21);
        private static readonly Color AuthFieldBack = Color.FromArgb(0, 33, 31);

        private static readonly Color Gold = Color.FromArgb(232, 200, 90);
        private static readonly Color Pale = Color.FromArgb(190, 210, 200);
        private static readonly Color Dim = Color.FromArgb(140, 165, 155);
        private static readonly Color Ok = Color.FromArgb(120, 210, 170);
        private static readonly Color Bad = Color.FromArgb(210, 120, 100);
        private static readonly Color Ink = Color.FromArgb(28, 42, 36);
        private static readonly Color StatusFileColor = Color.FromArgb(152, 186, 188);
        private static readonly Color StatusSizeColor = Color.FromArgb(0, 170, 255);

        /// <summary>
        /// Has the same geometry as DefaultServerStatusFrame, so both views fill one region of the
        /// window.
        /// </summary>
        private static readonly Rectangle DefaultRipFrame = new Rectangle(16, 90, 716, 366);
        private static readonly Color RipTitleColor = Color.FromArgb(140, 151, 151);
        private static readonly Color RipHeadColor = Color.FromArgb(179, 186, 186);
        private static readonly Color RipRowColor = Color.White;
        private static readonly Color RipFooterColor = Color.FromArgb(255, 222, 0);
        private static readonly Color RipBodyBack = Color.FromArgb(12, 24, 30);

        private static readonly Color PrefsRowGold = Color.FromArgb(218, 176, 46);
        private static readonly Color PrefsTitleGray = Color.FromArgb(179, 186, 186);
        private static readonly Color PrefsHeaderColor = Color.FromArgb(140, 151, 151);
        private static readonly Color PrefsBodyBack = Color.FromArgb(12, 24, 30);

        private static readonly Rectangle DefaultServerStatusFrame = new Rectangle(16, 90, 716, 366);
        private static readonly Color SrvTitleColor = Color.FromArgb(140, 151, 151);
        private static readonly Color SrvHeadColor = Color.FromArgb(179, 186, 186);
        private static readonly Color SrvRowColor = Color.White;
        private static readonly Color SrvBodyBack = Color.FromArgb(12, 24, 30);
        private static readonly Color SrvLoadFill = Color.FromArgb(42, 154, 224);
        private static readonly Color SrvLoadTrack = Color.FromArgb(18, 34, 42);
        private static readonly Color SrvLedGreen = Color.FromArgb(46, 224, 58);
        private static readonly Color SrvLedYellow = Color.FromArgb(224, 192, 42);
        private static readonly Color SrvLedRed = Color.FromArgb(200, 50, 40);

        /// <summary>
        /// Names of files that must exist in the game's binary folder; each one also has a size
        /// floor in MinBinBytes.
        /// </summary>
        private static readonly string[] RequiredBinFiles = new string[]
        {
            "AOgame.exe", "Launcher.exe", "HookDll.dll", "protect.dll", "pango.dll"
        };

        private static readonly string[] RequiredFatPacks = new string[]
        {
            "Characters.pak", "Client.pak", "Creatures.pak", "Interface.pak", "Items.pak",
            "Maps.pak", "Material.pak", "SFX.pak", "Ships.pak", "Spells.pak",
            "System.pak", "Texts.pak", "Version.pak", "World.pak", "X_EmptyMaps.pak"
        };

        /// <summary>
        /// Paths relative to the game root, written with forward slashes.
        /// </summary>
        private static readonly string[] RequiredRelPaths = new string[]
        {
            "data/Bin/pack.bin", "data/Bin/Maps_MainMenu.bin", "Profiles/accountServer.cfg", "Profiles/game.version"
        };

        /// <summary>
        /// Binary-folder file names listed as not allowed, next to the required lists.
        /// </summary>
        private static readonly string[] ForbiddenBinFiles = new string[]
        {
            "Developer.dll", "ACore.dll", "Redirector.dll", "pango_u.dll", "FixDll.dll",
            "Developer.txt", "DevReplace.txt", "DeveloperNotWork.dll", "starter.exe"
        };

        /// <summary>
        /// Minimum file sizes in bytes, keyed case-insensitively so "aogame.exe" matches
        /// "AOgame.exe"; 5242880 is 5 × 1024 × 1024, i.e. 5 MiB.
        /// </summary>
        private static readonly Dictionary<string, long> MinBinBytes =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase)
            {
                { "AOgame.exe", 5242880L },
                { "Launcher.exe", 32768L },
                { "HookDll.dll", 8192L },
                { "protect.dll", 1048576L },
                { "pango.dll", 102400L }
            };

        /// <summary>
        /// Size floors in bytes for every name in RequiredFatPacks; the largest, 104857600 (100
        /// MiB), applies to Maps.pak and World.pak.
        /// </summary>
        private static readonly Dictionary<string, long> MinPackBytes =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase)
            {
                { "Characters.pak", 10485760L },
                { "Client.pak", 102400L },
                { "Creatures.pak", 10485760L },
                { "Interface.pak", 1048576L },
                { "Items.pak", 10485760L },
                { "Maps.pak", 104857600L },
                { "Material.pak", 102400L },
                { "SFX.pak", 10485760L },
                { "Ships.pak", 10485760L },
                { "Spells.pak", 10485760L },
                { "System.pak", 100L },
                { "Texts.pak", 102400L },
                { "Version.pak", 102400L },
                { "World.pak", 104857600L },
                { "X_EmptyMaps.pak", 102400L }
            };

        /// <summary>
        /// Static, so one value is shared by all Form1 instances; it starts at int.MinValue, the
        /// lowest int.
        /// </summary>
        private static int _bindStamp = int.MinValue;

        /// <summary>
        /// Pairs a launcher widget with one image for each visual state, plus a tab key string.
        /// </summary>
        private sealed class WidgetVisual
        {
            public LauncherUi.LauncherWidget Widget;
            public Image Normal;
            public Image Hover;
            public Image Down;
            public Image Active;
            public string TabKey;
        }

        private sealed class NewsItem
        {
            public string Title;
            public string Date;
            public string Url;
        }

        /// <summary>
        /// One row of the file-check table; Size is a long so file lengths above 2 GB still fit.
        /// </summary>
        private sealed class RipRow
        {
            public string Path;
            public long Size;
            public int StateId;
            public string StateText;
        }

        /// <summary>
        /// Panel the owner draws itself: Opaque and AllPaintingInWmPaint skip the background erase,
        /// and double buffering plus ResizeRedraw give a flicker-free repaint on every resize.
        /// </summary>
        private sealed class RipBufferedPanel : Panel
        {
            public RipBufferedPanel()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                UpdateStyles();
                DoubleBuffered = true;
            }

            protected override CreateParams CreateParams
            {
                get
                {
                    CreateParams cp = base.CreateParams;
                    // ORs one extended window-style bit into the create parameters, so it is
                    // applied when the window handle is created.
                    cp.ExStyle |= 0x02000000;
                    return cp;
                }
            }
        }

        private sealed class ResolutionOpt
        {
            public int Width;
            public int Height;

            public override string ToString()
            {
                // Formats as width "x" height, e.g. 1024 and 768 give "1024x768".
                return Width + "x" + Height;
            }
        }

        /// <summary>
        /// Plain value snapshot of the options-page settings, holding flags, selection indexes,
        /// limits and the chosen resolution.
        /// </summary>
        private sealed class PrefsSnap
        {
            public bool Fullscreen;
            public bool Mute;
            public bool Mouse;
            public bool Future;
            public int Quality;
            public int ScreenIdx;
            public int SaveSize;
            public int ActiveLimit;
            public int RunLimit;
            public int Width;
            public int Height;
        }

        private sealed class PrefsOpt
        {
            public string Title;
            public int Value;

            public PrefsOpt(string title, int value)
            {
                Title = title;
                Value = value;
            }

            /// <summary>
            /// Returning Title lets the option display by its caption wherever ToString is used.
            /// </summary>
            public override string ToString()
            {
                return Title;
            }
        }

        /// <summary>
        /// Skinned drop-down, 229×25: a PictureBox face shows the skin for the current state, with
        /// a label on top for the selected title. Its option list is built as a new panel on the
        /// owner's _prefsHost each time it opens and is disposed on close.
        /// </summary>
        private sealed class PrefsSelect : Panel
        {
            private readonly Form1 _owner;
            private readonly PictureBox _face;
            private readonly Label _text;
            private Panel _drop;
            private bool _disabled;
            private bool _open;
            private bool _hover;
            private bool _down;
            private EventHandler selectedIndexChangedHandler;
            private readonly List<PrefsOpt> _opts = new List<PrefsOpt>();
            private int _index = -1;

            public PrefsSelect(Form1 owner)
            {
                _owner = owner;
                Size = new Size(229, 25);
                BackColor = Color.Transparent;

                _face = new PictureBox
                {
                    Size = new Size(229, 25),
                    Location = Point.Empty,
                    SizeMode = PictureBoxSizeMode.Normal,
                    BackColor = Color.Transparent,
                    Cursor = Cursors.Hand
                };
                _text = new Label
                {
                    AutoSize = false,
                    Bounds = new Rectangle(10, 4, 200, 16),
                    ForeColor = PrefsTitleGray,
                    BackColor = Color.Transparent,
                    Font = new Font("Tahoma", 9f, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Cursor = Cursors.Hand
                };
                Controls.Add(_face);
                Controls.Add(_text);
                // The label sits over the face, so the same clicks and hover events are wired to
                // both below; otherwise clicks on the text would never reach the face.
                _text.BringToFront();
                PaintFace();

                EventHandler toggle = (s, e) => Toggle();
                _face.Click += toggle;
                _text.Click += toggle;

                _face.MouseEnter += (s, e) => { _hover = true; PaintFace(); };
                // Leaving also clears _down, so the face does not stay pressed if the button is
                // released outside the control.
                _face.MouseLeave += (s, e) => { _hover = false; _down = false; PaintFace(); };
                _face.MouseDown += (s, e) => { _down = true; PaintFace(); };
                _face.MouseUp += (s, e) => { _down = false; PaintFace(); };
                _text.MouseEnter += (s, e) => { _hover = true; PaintFace(); };
                _text.MouseLeave += (s, e) => { _hover = false; _down = false; PaintFace(); };
            }

            /// <summary>
            /// Explicit accessors over a private delegate; the setters copy it to a local before
            /// the null check, so a handler removed between the check and the call cannot cause a
            /// null call.
            /// </summary>
            public event EventHandler SelectedIndexChanged
            {
                add { selectedIndexChangedHandler += value; }
                remove { selectedIndexChangedHandler -= value; }
            }

            public int SelectedIndex
            {
                get { return _index; }
                set
                {
                    // -1 is accepted and clears the selection; any other out-of-range value is
                    // ignored with no change and no event.
                    if (value < -1 || value >= _opts.Count)
                        return;
                    // Setting the same index only refreshes the label text and does not raise
                    // SelectedIndexChanged.
                    if (_index == value)
                    {
                        SyncText();
                        return;
                    }
                    _index = value;
                    SyncText();
                    EventHandler handler = selectedIndexChangedHandler;
                    if (handler != null)
                        handler(this, EventArgs.Empty);
                }
            }

            public int SelectedValue
            {
                get
                {
                    // With no selection this returns 0, which looks the same as an option whose
                    // Value is 0.
                    if (_index < 0 || _index >= _opts.Count)
                        return 0;
                    return _opts[_index].Value;
                }
                set
                {
                    // The first option with a matching Value wins when values repeat; if no option
                    // matches, the selection stays as it was.
                    for (int i = 0; i < _opts.Count; i++)
                    {
                        if (_opts[i].Value == value)
                        {
                            SelectedIndex = i;
                            return;
                        }
                    }
                }
            }

            public bool IsDisabled
            {
                get { return _disabled; }
                set
                {
                    // Disabling closes any open list; enabling again does not reopen it.
                    _disabled = value;
                    if (_disabled)
                        CloseDrop();
                    _face.Cursor = _disabled ? Cursors.Default : Cursors.Hand;
                    _text.Cursor = _face.Cursor;
                    _text.ForeColor = _disabled ? Color.Gray : PrefsTitleGray;
                    PaintFace();
                }
            }

            public void SetOptions(IEnumerable<PrefsOpt> opts, int keepIndex)
            {
                _opts.Clear();
                if (opts != null)
                    _opts.AddRange(opts);
                // An out-of-range keepIndex falls back to the first option, or to -1 when the list
                // is empty. _index is set directly, so SelectedIndexChanged is not raised here.
                if (keepIndex < 0 || keepIndex >= _opts.Count)
                    keepIndex = _opts.Count > 0 ? 0 : -1;
                _index = keepIndex;
                SyncText();
                CloseDrop();
            }

            public void SetTitles(IList<string> titles)
            {
                int current = _index;
                List<PrefsOpt> list = new List<PrefsOpt>();
                for (int i = 0; i < titles.Count; i++)
                {
                    // Values carry over by position: with three old options valued 10, 20, 30 and
                    // four new titles, the values become 10, 20, 30, 3.
                    int value = i < _opts.Count ? _opts[i].Value : i;
                    list.Add(new PrefsOpt(titles[i], value));
                }
                // A selection past the new end resets to 0; e.g. index 2 with two titles gives
                // index 0.
                SetOptions(list, current < list.Count ? current : 0);
            }

            private void SyncText()
            {
                _text.Text = _index >= 0 && _index < _opts.Count ? _opts[_index].Title : "";
            }

            private void PaintFace()
            {
                // Each state tries its own skin key, then a more general one. If every key gives
                // null, the face keeps its previous image rather than going blank.
                Image img;
                if (_disabled)
                    img = PrefsSkin("select_disabled") ?? PrefsSkin("select");
                else if (_open)
                {
                    if (_down)
                        img = PrefsSkin("select_open_down") ?? PrefsSkin("select_open");
                    else if (_hover)
                        img = PrefsSkin("select_open_hover") ?? PrefsSkin("select_open");
                    else
                        img = PrefsSkin("select_open") ?? PrefsSkin("select");
                }
                else if (_down)
                    img = PrefsSkin("select_open_down") ?? PrefsSkin("select");
                else if (_hover)
                    img = PrefsSkin("select_hover") ?? PrefsSkin("select");
                else
                    img = PrefsSkin("select");

                if (img != null)
                    _face.Image = img;
            }

            private void Toggle()
            {
                if (_disabled)
                    return;
                // Clicking while open closes the list, so the face works as an open/close switch.
                if (_open)
                {
                    CloseDrop();
                    return;
                }
                OpenDrop();
            }

            private void OpenDrop()
            {
                // Nothing opens for an empty list, so no empty panel is shown.
                if (_opts.Count == 0)
                    return;
                // Passes itself to the owner's ClosePrefsSelects before opening, and records
                // itself in _prefsOpenSelect once the panel is shown.
                _owner.ClosePrefsSelects(this);
                _open = true;
                PaintFace();

                const int rowH = 20;
                const int topPad = 5;
                const int bottomPad = 6;
                const int maxH = 180;
                // Height is 5 + rows × 20 + 6, capped at 180: four options give 91 with no
                // scrolling; ten give 211, which is cut to 180 and turns on AutoScroll, leaving
                // 169 px for the rows.
                int contentH = topPad + _opts.Count * rowH + bottomPad;
                int dropH = Math.Min(contentH, maxH);

                _drop = new Panel
                {
                    Size = new Size(229, dropH),
                    BackColor = Color.FromArgb(18, 34, 32),
                    BorderStyle = BorderStyle.None
                };

                Image top = PrefsSkin("select_down") ?? PrefsSkin("select_dropdown_top");
                if (top != null)
                {
                    // Decorative top image, at most 25 px high, added disabled.
                    _drop.Controls.Add(new PictureBox
                    {
                        Image = top,
                        SizeMode = PictureBoxSizeMode.Normal,
                        Size = new Size(229, Math.Min(25, top.Height)),
                        Location = Point.Empty,
                        Enabled = false
                    });
                }

                Panel list = new Panel
                {
                    AutoScroll = contentH > maxH,
                    Bounds = new Rectangle(0, topPad, 229, dropH - topPad - bottomPad),
                    BackColor = Color.Transparent
                };
                Image repeat = PrefsSkin("select_dropdown_repeat");
                if (repeat != null)
                {
                    list.BackgroundImage = repeat;
                    list.BackgroundImageLayout = ImageLayout.Tile;
                }

                for (int i = 0; i < _opts.Count; i++)
                {
                    // The per-iteration copy is needed because the lambdas capture a variable:
                    // capturing the for-loop's i would make every row select the value i has after
                    // the loop, which is _opts.Count, and the setter ignores that.
                    int idx = i;
                    Label row = new Label
                    {
                        AutoSize = false,
                        Text = _opts[i].Title,
                        Bounds = new Rectangle(10, i * rowH, 206, rowH),
                        ForeColor = PrefsTitleGray,
                        BackColor = Color.Transparent,
                        Font = new Font("Tahoma", 9f, FontStyle.Bold),
                        Cursor = Cursors.Hand,
                        TextAlign = ContentAlignment.MiddleLeft
                    };
                    // Picking a row goes through SelectedIndex, so the change event fires only
                    // when the index really changes, and then the list closes.
                    row.Click += (s, e) =>
                    {
                        SelectedIndex = idx;
                        CloseDrop();
                    };
                    row.MouseEnter += (s, e) =>
                    {
                        row.BackColor = Color.FromArgb(40, 58, 52);
                        PrefsSkin("select_li_left");
                        PrefsSkin("select_li_right");
                    };
                    row.MouseLeave += (s, e) => { row.BackColor = Color.Transparent; };
                    row.Disposed += (s, e) => row.Font.Dispose();
                    list.Controls.Add(row);
                }
                _drop.Controls.Add(list);
                list.BringToFront();

                Image bottom = PrefsSkin("select_dropdown_bottom");
                if (bottom != null)
                {
                    // Added after the row list and brought to the front, so the bottom strip
                    // overlays the list's last pixels at the drop's lower edge.
                    PictureBox bottomBox = new PictureBox
                    {
                        Image = bottom,
                        SizeMode = PictureBoxSizeMode.Normal,
                        Size = new Size(Math.Min(229, bottom.Width), bottom.Height),
                        Location = new Point(0, dropH - bottom.Height),
                        Enabled = false
                    };
                    _drop.Controls.Add(bottomBox);
                    bottomBox.BringToFront();
                }

                // The drop lives on the host, not inside this 25-px-high panel, so the face
                // position is turned into host coordinates through screen space.
                Point onScreen = _face.PointToScreen(Point.Empty);
                Point inHost = _owner._prefsHost.PointToClient(onScreen);
                _drop.Location = new Point(inHost.X, inHost.Y + 25);
                // If opening below would end within 8 px of the host's bottom edge or past it, the
                // list opens above the face instead.
                if (_drop.Bottom > _owner._prefsHost.Height - 8)
                    _drop.Location = new Point(inHost.X, inHost.Y - _drop.Height);
                _owner._prefsHost.Controls.Add(_drop);
                _drop.BringToFront();
                _owner._prefsOpenSelect = this;
            }

            public void CloseDrop()
            {
                // Always repaints the closed face, even when no drop panel exists.
                _open = false;
                PaintFace();
                if (_drop != null)
                {
                    // Exceptions from removing or disposing the panel are swallowed, so the select
                    // still ends up in the closed state.
                    try
                    {
                        _owner._prefsHost.Controls.Remove(_drop);
                        _drop.Dispose();
                    }
                    catch
                    {
                    }
                    _drop = null;
                }
                // Clears the owner's open-select pointer only if it points at this instance, so
                // closing one select does not clear another's entry.
                if (ReferenceEquals(_owner._prefsOpenSelect, this))
                    _owner._prefsOpenSelect = null;
            }
        }

        /// <summary>
        /// Skinned square checkbox drawn as a PictureBox, sized 23 px on each side; every
        /// click flips Checked.
        /// </summary>
        private sealed class PrefsCheck : PictureBox
        {
            private bool _on;
            private EventHandler checkedChangedHandler;

            public PrefsCheck()
            {
                Size = new Size(23, 23);
                SizeMode = PictureBoxSizeMode.Normal;
                BackColor = Color.Transparent;
                Cursor = Cursors.Hand;
                TabStop = false;
                Click += HandleClickToggle;
                MouseEnter += HandleMouseEnter;
                MouseLeave += HandleMouseLeave;
                MouseDown += HandleMouseDown;
                MouseUp += HandleMouseUp;
                RefreshFace(false, false);
            }

            public event EventHandler CheckedChanged
            {
                add { checkedChangedHandler += value; }
                remove { checkedChangedHandler -= value; }
            }

            public bool Checked
            {
                get { return _on; }
                set
                {
                    // Assigning the current value does nothing; only a real change repaints and
                    // raises CheckedChanged.
                    if (_on == value)
                        return;
                    _on = value;
                    // Repaints in the plain state even while the pointer is still over the box;
                    // the hover look returns on the next mouse event.
                    RefreshFace(false, false);
                    EventHandler handler = checkedChangedHandler;
                    if (handler != null)
                        handler(this, EventArgs.Empty);
                }
            }

            private void RefreshFace(bool hover, bool down)
            {
                // The pressed state tries "_down", then "_hover", and hover tries "_hover"; both
                // fall back to the base key for the current checked state.
                string key = _on ? "checkbox_checked" : "checkbox_unchecked";
                Image img = null;
                if (down)
                    img = PrefsSkin(key + "_down") ?? PrefsSkin(key + "_hover");
                else if (hover)
                    img = PrefsSkin(key + "_hover");
                if (img == null)
                    img = PrefsSkin(key);
                if (img != null)
                    Image = img;
            }

            private void HandleClickToggle(object s, EventArgs e)
            {
                Checked = !Checked;
            }

            private void HandleMouseEnter(object s, EventArgs e)
            {
                RefreshFace(true, false);
            }

            private void HandleMouseLeave(object s, EventArgs e)
            {
                RefreshFace(false, false);
            }

            private void HandleMouseDown(object s, MouseEventArgs e)
            {
                RefreshFace(true, true);
            }

            private void HandleMouseUp(object s, MouseEventArgs e)
            {
                RefreshFace(true, false);
            }
        }

        private sealed partial class PrefsVScroll : Control
        {
            private Image _imgUp;
            private Image _imgDown;
            private Image _imgTrack;
            private Image _imgThumb;
            private Rectangle _rcUp;
            private Rectangle _rcDown;
            private Rectangle _rcTrack;
            private Rectangle _rcThumb;
            private int _value;
            private int _max;
            private int _view;
            private bool _drag;
            private int _dragOff;
            /// <summary>
            /// Guard that stops Relayout from running again while it is already running.
            /// </summary>
            private bool _layouting;
            private EventHandler valueChangedHandler;

            public PrefsVScroll()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                UpdateStyles();
                Width = 20;
                BackColor = Color.Transparent;
                TabStop = false;
                _imgUp = PrefsSkin("scroll_up_arrow");
                _imgDown = PrefsSkin("scroll_down_arrow");
                _imgTrack = PrefsSkin("scroll_bg_drag");
                _imgThumb = PrefsSkin("scroll_drag");
            }

            public event EventHandler ValueChanged
            {
                add { valueChangedHandler += value; }
                remove { valueChangedHandler -= value; }
            }

            public int Value
            {
                get { return _value; }
            }

            public void SetRange(int contentH, int viewH)
            {
                // Example: content 500, view 200 gives _max 300. The current value is clamped to
                // the new maximum, and the bar hides when the content fits.
                _view = Math.Max(1, viewH);
                _max = Math.Max(0, contentH - viewH);
                if (_value > _max)
                    _value = _max;
                // Changing Visible can resize or re-layout the control, which is why this runs
                // before Relayout.
                Visible = _max > 0;
                Relayout();
                Invalidate();
            }

            public void SetValue(int v)
            {
                // Out-of-range input is clamped to 0.._max, so Nudge and clicks never push the
                // value past the ends.
                if (v < 0)
                    v = 0;
                if (v > _max)
                    v = _max;
                // An unchanged value still re-lays out and repaints, in case the range changed,
                // but raises no ValueChanged.
                if (v == _value)
                {
                    Relayout();
                    Invalidate();
                    return;
                }
                _value = v;
                Relayout();
                Invalidate();
                EventHandler handler = valueChangedHandler;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            }

            public void Nudge(int delta)
            {
                SetValue(_value + delta);
            }

            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                Relayout();
                Invalidate();
            }

            private void Relayout()
            {
                if (_layouting)
                    return;
                _layouting = true;
                try
                {
                    int w = Width;
                    int h = Math.Max(1, Height);
                    // Arrows and track are centred horizontally: at width 20 the arrows start at x
                    // 1 and the track at x 2.
                    int arrowX = Math.Max(0, (w - 17) / 2);
                    _rcUp = new Rectangle(arrowX, 0, 17, 16);
                    // Math.Max keeps the down arrow at or below y 16, so it never overlaps the up
                    // arrow on a very short bar.
                    _rcDown = new Rectangle(arrowX, Math.Max(16, h - 16), 17, 16);

                    int trackTop = 16;
                    // The track fills the space between the arrows and is never shorter than 8 px.
                    int trackH = Math.Max(8, h - 32);
                    int trackX = Math.Max(0, (w - 16) / 2);
                    _rcTrack = new Rectangle(trackX, trackTop, 16, trackH);

                    int thumbH = 33;
                    // When the track is shorter than 33 px, the thumb shrinks to the track height,
                    // but never below 12 px.
                    if (thumbH > trackH)
                        thumbH = Math.Max(12, trackH);
                    int travel = Math.Max(0, trackH - thumbH);
                    int thumbY = trackTop;
                    // The thumb moves in proportion to the value: height 200 gives a 168-px track
                    // and 135 px of travel, so value 150 of 300 puts the thumb at 16 + 67 = 83.
                    if (_max > 0)
                        thumbY = trackTop + (int)((double)_value / _max * travel);
                    _rcThumb = new Rectangle(trackX, thumbY, 16, thumbH);
                }
                finally
                {
                    _layouting = false;
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                // Missing skin images are replaced by flat fills for the track and thumb; missing
                // arrows are simply not drawn.
                if (_imgTrack != null)
                    g.DrawImage(_imgTrack, _rcTrack);
                else
                {
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(32, 48, 44)))
                        g.FillRectangle(brush, _rcTrack);
                }

                if (_imgThumb != null)
                    g.DrawImage(_imgThumb, _rcThumb);
                else
                {
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(112, 144, 136)))
                        g.FillRectangle(brush, _rcThumb);
                }

                if (_imgUp != null)
                    g.DrawImage(_imgUp, _rcUp);
                if (_imgDown != null)
                    g.DrawImage(_imgDown, _rcDown);
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                if (e.Button != MouseButtons.Left)
                    return;
                // Arrow clicks step by 32 px; the checks run in order, so arrows take priority
                // over the thumb and the track.
                if (_rcUp.Contains(e.Location))
                {
                    SetValue(_value - 32);
                    return;
                }
                if (_rcDown.Contains(e.Location))
                {
                    SetValue(_value + 32);
                    return;
                }
                if (_rcThumb.Contains(e.Location))
                {
                    _drag = true;
                    // Stores where inside the thumb the press landed, so dragging can keep that
                    // point under the cursor; Capture keeps mouse messages coming even when the
                    // pointer leaves the control.
                    _dragOff = e.Y - _rcThumb.Y;
                    Capture = true;
                    return;
                }
                if (_rcTrack.Contains(e.Location))
                {
                    // A click on the track pages by one view height toward the click, above or
                    // below the thumb.
                    if (e.Y < _rcThumb.Y)
                    {
                        SetValue(_value - _view);
                        return;
                    }
                    SetValue(_value + _view);
                }
            }
        }
    }
}
