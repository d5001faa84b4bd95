/*
 * Renders a full-screen preview of the player welcome screen from fixed sample values, so it can
 * be seen without a live booking. ShowDemo assembles the sample data: a greeting obtained from
 * BookingWelcomeConfig.Resolve with a placeholder map, a time-range line, visit-history numbers
 * and league details. It hands all of them to BuildAndShow. BuildAndShow builds a WPF element tree
 * in code, a three-column grid holding a league or invite card, the central welcome card and a
 * history card, then shows it in a topmost borderless window without blocking. Any exception
 * raised while building or showing is caught in ShowDemo and logged as a warning instead of
 * propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GarraRex.Orchestrator.Services
{
    // Demo hook: call BookingWelcomePreview.ShowDemo() to preview what the
    // seated player sees on the front-of-house screen. Builds and shows a
    // borderless, maximized window from sample data, without needing a live
    // booking or session history. Press Esc or click "Let's Play" to close.
    public static class BookingWelcomePreview
    {
        /// <summary>
        /// Show is non-modal, so this returns once the window is up and the caller is not blocked
        /// until it closes. It must run on a thread that can own WPF windows, such as the UI
        /// thread; otherwise creating the window throws and the catch below only logs it.
        /// </summary>
        public static void ShowDemo()
        {
            try
            {
                // A blank or whitespace-only club name falls back to a generic label, so the
                // greeting never carries an empty club.
                var club = string.IsNullOrWhiteSpace(BookingWelcomeConfig.ClubName)
                    ? "Your Golf Club" : BookingWelcomeConfig.ClubName;
                var player = "Alex Morgan";
                // The bay label comes from Config.SimId, so the preview shows the same bay
                // identifier as this machine's setup.
                var bay = "Bay " + Config.SimId;
                // Start is one minute ahead and end is 60 minutes after that, so the time line
                // always shows a one-hour slot about to begin.
                var startAt = DateTime.Now.AddMinutes(1);
                var endAt = startAt.AddMinutes(60);
                // These history values are fixed. With 23 days the history card reads '3 weeks
                // ago' (23 / 7 truncated), and 5 and 3.5 give '5 prior visits' and '3.5 hours
                // played'.
                int histTotal = 5;
                double histHours = 3.5;
                TimeSpan lastVisitAgo = TimeSpan.FromDays(23);

                // Keys include the double-brace delimiters. The duration value is fixed text and
                // is not computed from startAt and endAt.
                var vars = new Dictionary<string, string>
                {
                    ["{{club-name}}"]   = club,
                    ["{{player-name}}"] = player,
                    ["{{bay-name}}"]    = bay,
                    ["{{duration}}"]    = "60",
                    ["{{start-time}}"]  = startAt.ToString("t"),
                };
                // Whatever string Resolve returns becomes the greeting; BuildAndShow splits it
                // into lines and styles each one by its position.
                var greeting = BookingWelcomeConfig.Resolve(vars);
                var dur = endAt - startAt;
                // For the one-hour slot TotalMinutes is 60, giving a tail of two spaces then '(60
                // min)'; the int cast drops any fractional minutes.
                var tail = $"  ({(int)dur.TotalMinutes} min)";
                // The 't' format is the current culture's short time pattern, so a 14:05 start
                // reads '2:05 PM – 3:05 PM  (60 min)' under en-US and '14:05 – 15:05  (60 min)'
                // under many other cultures.
                var timeLine = $"{startAt:t} – {endAt:t}{tail}";

                // A non-null league object sends BuildAndShow down the league-round branch. Here
                // the positive rank and best net make the card show '#2', 'of 11 players' and
                // 'best net: 68', followed by the four co-player names.
                var leagueInfo = new LeagueDemoInfo
                {
                    LeagueName = "Wednesday Night Stroke Play",
                    RoundLabel = "Round 3 of 12",
                    CurrentRank = 2,
                    TotalPlayers = 11,
                    Coplayers = new[] { "Bob Lee", "Carol Singh", "Devin Park", "Erin Walsh" },
                    YourBestNet = 68,
                };

                // Named arguments keep each sample value tied to its parameter, since several
                // parameters share a type.
                BuildAndShow(
                    greeting: greeting,
                    timeLine: timeLine,
                    requiresCode: false,
                    histTotal: histTotal,
                    histHours: histHours,
                    lastVisitAgo: lastVisitAgo,
                    leagueInfo: leagueInfo);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the caller sees nothing thrown; if construction
                // failed before Show, no window appears.
                Serilog.Log.Warning(ex, "BookingWelcomePreview.ShowDemo failed");
            }
        }

        // Simple view-model used by the demo to avoid pulling in
        // BookingDto / LeagueService dependencies.
        public sealed class LeagueDemoInfo
        {
            /// <summary>
            /// Properties default to empty strings and an empty array, so the text blocks get no
            /// null when a caller leaves a property unset.
            /// </summary>
            public string LeagueName { get; set; } = "";
            public string RoundLabel { get; set; } = "";
            /// <summary>
            /// A CurrentRank of zero or less hides the whole rank line. TotalPlayers and
            /// YourBestNet are read only inside that line: zero players turns the subtitle into
            /// 'current rank', and a zero best net hides that line.
            /// </summary>
            public int CurrentRank { get; set; }
            public int TotalPlayers { get; set; }
            /// <summary>
            /// An empty array hides both the 'Playing with' heading and its list.
            /// </summary>
            public string[] Coplayers { get; set; } = Array.Empty<string>();
            public int YourBestNet { get; set; }
        }

        // ---- visual builder -----------------------------------------------------

        private static void BuildAndShow(
            string greeting,
            string timeLine,
            bool requiresCode,
            int histTotal,
            double histHours,
            TimeSpan lastVisitAgo,
            LeagueDemoInfo? leagueInfo = null)
        {
            // These three brushes are shared by many elements below. The green also appears in the
            // card borders, which reuse the same RGB with 0x40 alpha.
            var brushGreen = new SolidColorBrush(Color.FromRgb(0x5B, 0xC5, 0x00));
            var brushWhite = new SolidColorBrush(Colors.White);
            // An alpha of 0xCC is about 80% opaque white, used for all secondary text.
            var brushMuted = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF));

            // 3-column root grid: [league] [welcome+CTA flex] [history]
            var outer = new Grid
            {
                Background = new LinearGradientBrush(
                    Color.FromRgb(0x00, 0x36, 0x6B),
                    Color.FromRgb(0x0E, 0x5F, 0x2A),
                    new Point(0.5, 0), new Point(0.5, 1)),
            };
            // The side columns are a fixed 380 units and the centre takes the rest, so on a wider
            // screen only the welcome column grows.
            outer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
            outer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            outer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });

            // ---- centre: welcome copy + CTA --------------------------------
            var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            // The greeting can be multi-line: split on any newline so each
            // line gets its own size, and skip blanks so spacing isn't
            // doubled between lines.
            var parts = (greeting ?? "").Replace("\r\n", "\n").Replace("\r", "\n")
                .Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            // Position decides the style: the first line is a 30-point green heading, the second a
            // 56-point white headline with a shadow, and every later line a 28-point footer. For
            // 'Welcome\r\n\r\nHello\nThe Club' the blank is dropped, giving three lines in that
            // order. A one-line greeting shows only the green heading, and an empty one shows
            // none.
            for (int i = 0; i < parts.Length; i++)
            {
                var t = parts[i];
                if (i == 0)
                {
                    panel.Children.Add(new TextBlock
                    {
                        Text = t.ToUpperInvariant(),
                        FontSize = 30,
                        FontWeight = FontWeights.Bold,
                        Foreground = brushGreen,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        TextAlignment = TextAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 12),
                    });
                }
                else if (i == 1)
                {
                    panel.Children.Add(new TextBlock
                    {
                        Text = t.ToUpperInvariant(),
                        FontSize = 56,
                        FontWeight = FontWeights.ExtraBold,
                        Foreground = brushWhite,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        TextAlignment = TextAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 8),
                        LineHeight = 62,
                        Effect = new System.Windows.Media.Effects.DropShadowEffect
                        {
                            Color = Colors.Black, Opacity = 0.6, BlurRadius = 16, ShadowDepth = 2,
                        },
                    });
                }
                else
                {
                    // Trailing tagline (e.g. {{club-name}}) renders smaller
                    // and with less vertical gap below — sits under the
                    // main two lines as a footer to the welcome block.
                    panel.Children.Add(new TextBlock
                    {
                        Text = t.ToUpperInvariant(),
                        FontSize = 28,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = brushWhite,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        TextAlignment = TextAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 6),
                    });
                }
            }
            // The divider bar and everything after it are added even when the greeting produced no
            // lines.
            panel.Children.Add(new Rectangle
            {
                Height = 3, Width = 120,
                Fill = brushGreen, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 14),
            });
            panel.Children.Add(new TextBlock
            {
                Text = "READY TO TEE OFF?",
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
                Foreground = brushGreen,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6),
            });
            // The caller's preformatted time range is shown as-is, in muted text.
            panel.Children.Add(new TextBlock
            {
                Text = timeLine,
                FontSize = 16,
                Foreground = brushMuted,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 24),
            });

            // The fixed 320 by 64 size keeps the button the same whatever the card width.
            var cta = new Button
            {
                Content = "▶  LET'S PLAY",
                Width = 320, Height = 64,
                Margin = new Thickness(0, 8, 0, 0),
                Background = brushGreen,
                Foreground = brushWhite,
                FontWeight = FontWeights.ExtraBold,
                FontSize = 22,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            // Closes the window; the click handler is hooked once the
            // window exists below.
            panel.Children.Add(cta);

            // The 0x66-alpha black background darkens the gradient behind the text. Min and
            // MaxWidth keep the card between 480 and 820 units wide whatever the greeting length,
            // and wrapping takes over beyond that.
            var welcomeCard = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x66, 0x00, 0x00, 0x00)),
                CornerRadius = new CornerRadius(24),
                Padding = new Thickness(60, 44, 60, 44),
                MaxWidth = 820,
                MinWidth = 480,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0x5B, 0xC5, 0x00)),
                BorderThickness = new Thickness(1),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black, Opacity = 0.6, BlurRadius = 80, ShadowDepth = 18,
                },
                Child = panel,
            };
            // Column 1 is the star-sized centre column, and the card's centre alignment keeps it
            // in the middle both ways.
            Grid.SetColumn(welcomeCard, 1);
            outer.Children.Add(welcomeCard);

            // ---- right: history card ---------------------------------------
            string agoLabel =
                lastVisitAgo.TotalDays < 1.0 ? "Last visit · today"
                : lastVisitAgo.TotalDays < 2.0 ? "Last visit · yesterday"
                : lastVisitAgo.TotalDays < 14 ? $"Last visit · {(int)lastVisitAgo.TotalDays} days ago"
                : lastVisitAgo.TotalDays < 60 ? $"Last visit · {(int)(lastVisitAgo.TotalDays / 7)} weeks ago"
                : $"Last visit · {(int)(lastVisitAgo.TotalDays / 30)} months ago";

            // The agoLabel thresholds above are tested in order: 0.5 days gives 'today', 1.5
            // 'yesterday', 10 '10 days ago', 23 '3 weeks ago' (23 / 7 = 3.3 truncated) and 90 '3
            // months ago' (90 / 30). At exactly 14 days the weeks branch applies, giving '2 weeks
            // ago'.
            var histPanel = new StackPanel();
            histPanel.Children.Add(new TextBlock
            {
                Text = "WELCOME BACK",
                FontSize = 13, FontWeight = FontWeights.Bold,
                Foreground = brushGreen,
                Margin = new Thickness(0, 0, 0, 10),
            });
            // A LineHeight equal to the 56-point font size tightens the gap under the big number.
            histPanel.Children.Add(new TextBlock
            {
                Text = histTotal.ToString(),
                FontSize = 56, FontWeight = FontWeights.ExtraBold,
                Foreground = brushWhite,
                LineHeight = 56,
                Margin = new Thickness(0, 0, 0, 2),
            });
            // The singular is used only for exactly one; zero reads '0 prior visits'.
            histPanel.Children.Add(new TextBlock
            {
                Text = histTotal == 1 ? "prior visit" : "prior visits",
                FontSize = 14, Foreground = brushMuted,
                Margin = new Thickness(0, 0, 0, 12),
            });
            // Only exactly 1.0 gets the singular. Other values use default double formatting in
            // the current culture, so 3.5 can appear as '3,5' where a comma is the decimal
            // separator.
            histPanel.Children.Add(new TextBlock
            {
                Text = histHours == 1.0 ? "1 hour played" : histHours.ToString() + " hours played",
                FontSize = 13, Foreground = brushMuted,
                Margin = new Thickness(0, 0, 0, 6),
            });
            histPanel.Children.Add(new TextBlock
            {
                Text = agoLabel, FontSize = 13, Foreground = brushMuted,
            });
            // The card is top-aligned with an 80-unit top margin, so it sits below the badge's
            // row. MaxWidth 320 plus the 20 and 40 side margins adds up to exactly the 380-unit
            // column.
            var histCard = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x66, 0x00, 0x00, 0x00)),
                CornerRadius = new CornerRadius(20),
                Padding = new Thickness(28, 22, 28, 22),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(20, 80, 40, 0),
                MaxWidth = 320,
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0x5B, 0xC5, 0x00)),
                BorderThickness = new Thickness(1),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black, Opacity = 0.5, BlurRadius = 30, ShadowDepth = 6,
                },
                Child = histPanel,
            };
            // Column 2 is the right-hand fixed column.
            Grid.SetColumn(histCard, 2);
            outer.Children.Add(histCard);

            // ---- left: league (only when demo seat is in a round) OR a
            //      league-invite card. Same column 0, same visual language
            //      as the history card so the screen reads as one consistent
            //      block of cards. ----------------------------------------
            if (leagueInfo != null)
            {
                // The league card uses the history card's style, mirrored into column 0 with its
                // 40 and 20 side margins swapped.
                var leaguePanel = new StackPanel();
                leaguePanel.Children.Add(new TextBlock
                {
                    Text = "🏆  LEAGUE ROUND",
                    FontSize = 13, FontWeight = FontWeights.Bold,
                    Foreground = brushGreen,
                    Margin = new Thickness(0, 0, 0, 10),
                });
                // League names wrap within the card, and a 26-unit LineHeight keeps a two-line
                // name compact.
                leaguePanel.Children.Add(new TextBlock
                {
                    Text = leagueInfo.LeagueName,
                    FontSize = 22, FontWeight = FontWeights.Bold,
                    Foreground = brushWhite,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 26,
                    Margin = new Thickness(0, 0, 0, 4),
                });
                leaguePanel.Children.Add(new TextBlock
                {
                    Text = leagueInfo.RoundLabel,
                    FontSize = 14, Foreground = brushMuted,
                    Margin = new Thickness(0, 0, 0, 14),
                });
                // The rank is concatenated as an int, so rank 2 shows '#2'.
                if (leagueInfo.CurrentRank > 0)
                {
                    // Big rank line: #3 of 12
                    var rankLine = new StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        Margin = new Thickness(0, 0, 0, 14),
                    };
                    rankLine.Children.Add(new TextBlock
                    {
                        Text = "#" + leagueInfo.CurrentRank,
                        FontSize = 44, FontWeight = FontWeights.ExtraBold,
                        Foreground = brushGreen,
                        LineHeight = 44,
                        Margin = new Thickness(0, 0, 8, 0),
                    });
                    // This stack holds the subtitle and the optional best-net line to the right of
                    // the rank number, centred against it vertically.
                    var rankSub = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    rankSub.Children.Add(new TextBlock
                    {
                        Text = leagueInfo.TotalPlayers > 0
                            ? $"of {leagueInfo.TotalPlayers} players"
                            : "current rank",
                        FontSize = 13, Foreground = brushMuted,
                    });
                    if (leagueInfo.YourBestNet > 0)
                    {
                        rankSub.Children.Add(new TextBlock
                        {
                            Text = $"best net: {leagueInfo.YourBestNet}",
                            FontSize = 12, Foreground = brushMuted,
                            Margin = new Thickness(0, 2, 0, 0),
                        });
                    }
                    rankLine.Children.Add(rankSub);
                    leaguePanel.Children.Add(rankLine);
                }
                // The null check covers callers that set Coplayers to null explicitly, overriding
                // the empty-array default.
                if (leagueInfo.Coplayers != null && leagueInfo.Coplayers.Length > 0)
                {
                    leaguePanel.Children.Add(new TextBlock
                    {
                        Text = "PLAYING WITH",
                        FontSize = 11, FontWeight = FontWeights.Bold,
                        Foreground = brushGreen,
                        Margin = new Thickness(0, 4, 0, 6),
                    });
                    // Each name gets one bulleted line in array order, and a duplicate name
                    // appears twice.
                    foreach (var c in leagueInfo.Coplayers)
                    {
                        leaguePanel.Children.Add(new TextBlock
                        {
                            Text = "•  " + c,
                            FontSize = 13, Foreground = brushMuted,
                            Margin = new Thickness(0, 0, 0, 3),
                        });
                    }
                }
                // Stretch makes the button span the card's inner width.
                var standingsBtn = new Button
                {
                    Content = "📊  VIEW STANDINGS",
                    Height = 46,
                    Margin = new Thickness(0, 16, 0, 0),
                    Background = brushGreen, Foreground = brushWhite,
                    FontWeight = FontWeights.Bold, FontSize = 14,
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                leaguePanel.Children.Add(standingsBtn);
                // MinWidth 280 stops the card from shrinking around a short league name. MaxWidth
                // 320 plus the 40 and 20 margins again equals the 380-unit column.
                var leagueCard = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0x66, 0x00, 0x00, 0x00)),
                    CornerRadius = new CornerRadius(20),
                    Padding = new Thickness(28, 22, 28, 22),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(40, 80, 20, 0),
                    MaxWidth = 320,
                    MinWidth = 280,
                    BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0x5B, 0xC5, 0x00)),
                    BorderThickness = new Thickness(1),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = Colors.Black, Opacity = 0.5, BlurRadius = 30, ShadowDepth = 6,
                    },
                    Child = leaguePanel,
                };
                Grid.SetColumn(leagueCard, 0);
                outer.Children.Add(leagueCard);
            }
            else
            {
                // No league round — surface an invite with a hardcoded,
                // friendly placeholder description.
                var inviteePanel = new StackPanel();
                // This invite card is chosen only when leagueInfo is null. All of its text is
                // fixed and depends on no argument.
                inviteePanel.Children.Add(new TextBlock
                {
                    Text = "🏆  WANT TO COMPETE?",
                    FontSize = 13, FontWeight = FontWeights.Bold,
                    Foreground = brushGreen,
                    Margin = new Thickness(0, 0, 0, 10),
                });
                inviteePanel.Children.Add(new TextBlock
                {
                    Text = "Wednesday Night Stroke Play",
                    FontSize = 20, FontWeight = FontWeights.Bold,
                    Foreground = brushWhite,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 24,
                    Margin = new Thickness(0, 0, 0, 4),
                });
                inviteePanel.Children.Add(new TextBlock
                {
                    Text = "$120 · 12 weeks · bay time included",
                    FontSize = 13, Foreground = brushMuted,
                    Margin = new Thickness(0, 0, 0, 14),
                });
                inviteePanel.Children.Add(new TextBlock
                {
                    Text = "5 spots left",
                    FontSize = 15, FontWeight = FontWeights.Bold,
                    Foreground = brushGreen,
                    Margin = new Thickness(0, 0, 0, 10),
                });
                inviteePanel.Children.Add(new TextBlock
                {
                    Text = "Scan the QR on your phone or talk to staff to sign up.",
                    FontSize = 12, Foreground = brushMuted,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 8),
                });
                // Like the standings button, it stretches to the card's inner width.
                var joinBtn = new Button
                {
                    Content = "🏆  JOIN LEAGUE",
                    Height = 46,
                    Margin = new Thickness(0, 12, 0, 0),
                    Background = brushGreen, Foreground = brushWhite,
                    FontWeight = FontWeights.Bold, FontSize = 14,
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                inviteePanel.Children.Add(joinBtn);
                // The invite card uses the same size, margin and style as the league card, so
                // either one fills column 0 identically.
                var inviteeCard = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0x66, 0x00, 0x00, 0x00)),
                    CornerRadius = new CornerRadius(20),
                    Padding = new Thickness(28, 22, 28, 22),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(40, 80, 20, 0),
                    MaxWidth = 320,
                    MinWidth = 280,
                    BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0x5B, 0xC5, 0x00)),
                    BorderThickness = new Thickness(1),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = Colors.Black, Opacity = 0.5, BlurRadius = 30, ShadowDepth = 6,
                    },
                    Child = inviteePanel,
                };
                Grid.SetColumn(inviteeCard, 0);
                outer.Children.Add(inviteeCard);
            }

            // Top-left preview badge so the demo doesn't get confused with the
            // real screen on show.
            var badge = new TextBlock
            {
                Text = "✕  Preview — press Esc or click Let's Play to close",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = brushMuted,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(40, 30, 0, 0),
            };
            // The badge is added after the column-0 card, so the grid draws it on top. The card's
            // 80-unit top margin leaves room under the badge's 30-unit offset.
            Grid.SetColumn(badge, 0);
            outer.Children.Add(badge);

            // With no chrome, no resizing and Topmost set, the preview covers the screen and stays
            // above other windows. It also stays out of the taskbar.
            var win = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                AllowsTransparency = false,
                Background = new SolidColorBrush(Colors.Black),
                Topmost = true,
                Content = outer,
                Title = "Booking welcome — Preview",
            };

            // The window has no title bar, so this button and Esc are its only built-in ways to
            // close, and both call Close.
            cta.Click += (_, __) => win.Close();
            // Key events bubble up from the focused child, so Esc reaches this handler whether
            // focus is on the button or on the window itself.
            win.KeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Escape) win.Close();
            };

            // Show returns at once, so BuildAndShow and ShowDemo finish while the window stays
            // open.
            win.Show();
            // Maximize after showing so the OS placement still applies.
            win.WindowState = WindowState.Maximized;
            // Activate brings the window to the foreground with keyboard focus, so Esc works
            // without a click first.
            win.Activate();
        }
    }
}
