/*
 * Drives a typing-practice screen: it turns an article's text into pixel-wrapped target lines,
 * tracks what the user types on each line, scores accuracy and speed, and reads the text aloud
 * through WinTtsService. Text comes from the bundled article files, pasted text or a .txt, .docx
 * or .pdf file and is stored in FullText. ReflowLines then splits FullText into LineItems once
 * SetLayout has supplied a wrap width. Each LineItem reports typing through PropertyChanged, which
 * recomputes the statistics over all lines. ReadAsync, Stop and WatchFinish share a session
 * counter, so a speech task from an earlier session cannot change the button state when it
 * finishes or fails.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using HappyTyping.Services;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using UglyToad.PdfPig;
using FontFamily = System.Windows.Media.FontFamily;

namespace HappyTyping.ViewModel
{
    public class MainViewModel : INotifyPropertyChanged
    {
        public class PracticeArticle
        {
            public string Title { get; set; } = "";
            public string Content { get; set; } = "";
        }

        /// <summary>
        /// Holds one item per wrapped target line and is replaced wholesale each time ReflowLines
        /// rebuilds.
        /// </summary>
        public ObservableCollection<LineItem> LineItems { get; } = new();

        /// <summary>
        /// Wrapping measures text with these values. Setting them raises no change and rewraps
        /// nothing, so a rebuild, such as SetLayout with force, must follow.
        /// </summary>
        public double FontSize { get; set; } = 26;
        public string FontFamilyName { get; set; } = "Cascadia Mono";

        /// <summary>
        /// _wrapWidth is the width last passed to SetLayout, and _lastWrapWidth is the clamped
        /// width the current LineItems were built for. Setting _lastWrapWidth to 0 makes the next
        /// ReflowLines rebuild.
        /// </summary>
        private double _wrapWidth;
        private double _lastWrapWidth;
        private PracticeArticle _selectedArticle;

        public RelayCommand ReadCommand { get; }
        public RelayCommand PauseCommand { get; }
        public RelayCommand StopCommand { get; }

        public ObservableCollection<PracticeArticle> Articles { get; } = new();

        public ObservableCollection<LanguageOption> TargetLanguages { get; } = new();

        /// <summary>
        /// Advanced by each ReadAsync and each Stop. A WatchFinish call acts only while the value
        /// it captured still equals this one.
        /// </summary>
        private int _readSessionId;
        private bool _stopRequested;
        private Task _readTask;
        private bool _isReading;
        private bool _isPaused;

        private string _fullText = "";

        private readonly WinTtsService _winTts = new WinTtsService();

        /// <summary>
        /// DPI scale passed to FormattedText so that measured widths match the screen; SetLayout
        /// keeps it above zero.
        /// </summary>
        private double _pixelsPerDip = 1.0;

        /// <summary>
        /// UpdateArticleStats sets this when the first typed character appears, so speed is timed
        /// from the first keystroke rather than from loading the article.
        /// </summary>
        private DateTime _articleStartTime;
        private bool _articleStarted;

        private double _accuracy;
        private double _wordsPerMinute;

        /// <summary>
        /// Index of the line marked IsCurrent, kept in range by SetCurrentLine and by the clamp at
        /// the end of ReflowLines.
        /// </summary>
        private int _currentLineIndex;
        private LanguageOption _selectedTargetLanguage;


        public MainViewModel()
        {
            var defaultLanguages = new List<LanguageOption>
            {
                new() { DisplayName = "English (US) - en-US", Locale = "en-US" },
                new() { DisplayName = "English (UK) - en-GB", Locale = "en-GB" },
                new() { DisplayName = "French - fr-FR", Locale = "fr-FR" },
                new() { DisplayName = "German - de-DE", Locale = "de-DE" },
                new() { DisplayName = "Spanish - es-ES", Locale = "es-ES" },
                new() { DisplayName = "Italian - it-IT", Locale = "it-IT" },
                new() { DisplayName = "Portuguese (Brazil) - pt-BR", Locale = "pt-BR" },
                new() { DisplayName = "Portuguese (Portugal) - pt-PT", Locale = "pt-PT" },
                new() { DisplayName = "Dutch - nl-NL", Locale = "nl-NL" },
                new() { DisplayName = "Swedish - sv-SE", Locale = "sv-SE" },
                new() { DisplayName = "Norwegian - nb-NO", Locale = "nb-NO" },
                new() { DisplayName = "Danish - da-DK", Locale = "da-DK" },
                new() { DisplayName = "Finnish - fi-FI", Locale = "fi-FI" },
                new() { DisplayName = "Polish - pl-PL", Locale = "pl-PL" },
                new() { DisplayName = "Czech - cs-CZ", Locale = "cs-CZ" },
                new() { DisplayName = "Hungarian - hu-HU", Locale = "hu-HU" },
                new() { DisplayName = "Turkish - tr-TR", Locale = "tr-TR" },
                new() { DisplayName = "Greek - el-GR", Locale = "el-GR" },
                new() { DisplayName = "Russian - ru-RU", Locale = "ru-RU" },
                new() { DisplayName = "Ukrainian - uk-UA", Locale = "uk-UA" },
                new() { DisplayName = "Arabic - ar-SA", Locale = "ar-SA" },
                new() { DisplayName = "Hebrew - he-IL", Locale = "he-IL" },
                new() { DisplayName = "Hindi - hi-IN", Locale = "hi-IN" },
                new() { DisplayName = "Thai - th-TH", Locale = "th-TH" },
                new() { DisplayName = "Vietnamese - vi-VN", Locale = "vi-VN" },
                new() { DisplayName = "Indonesian - id-ID", Locale = "id-ID" },
                new() { DisplayName = "Malay - ms-MY", Locale = "ms-MY" },
                new() { DisplayName = "Japanese - ja-JP", Locale = "ja-JP" },
                new() { DisplayName = "Korean - ko-KR", Locale = "ko-KR" },
                new() { DisplayName = "Chinese (Simplified) - zh-CN", Locale = "zh-CN" }
            };

            // A language is offered only when its locale appears among the installed TTS locales,
            // compared case-insensitively. Auto Detect is added first and unconditionally, so
            // TargetLanguages[0] below is always Auto Detect.
            var installedLocales = _winTts.GetInstalledLocales();

            TargetLanguages.Clear();
            TargetLanguages.Add(new LanguageOption
            {
                DisplayName = "Auto Detect - auto",
                Locale = "auto"
            });

            foreach (var language in defaultLanguages)
            {
                if (installedLocales.Any(x =>
                    x.Equals(language.Locale, StringComparison.OrdinalIgnoreCase)))
                {
                    TargetLanguages.Add(language);
                }
            }

            SelectedTargetLanguage = TargetLanguages[0];

            // Each command's can-execute check reads the flags that RefreshButtons announces, so
            // button states change only when RefreshButtons raises CanExecuteChanged.
            ReadCommand = new RelayCommand(() => ReadAsync(), () => IsReadEnabled);
            PauseCommand = new RelayCommand(() => TogglePauseAsync(), () => IsPauseEnabled);
            StopCommand = new RelayCommand(() => Stop(), () => IsStopEnabled);

            // The article files are read from the program's folder, and a missing file throws
            // during construction.
            Articles.Add(new PracticeArticle
            {
                Title = "Article 1 - Instruction",
                Content = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Articles/Article1.txt"))
            });

            Articles.Add(new PracticeArticle
            {
                Title = "Article 2 - Level 1",
                Content = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Articles/Article2.txt"))
            });

            Articles.Add(new PracticeArticle
            {
                Title = "Article 3 - Level 2",
                Content = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Articles/Article3.txt"))
            });

            Articles.Add(new PracticeArticle
            {
                Title = "Article 4 - Level 3",
                Content = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Articles/Article4.txt"))
            });

            // Selecting the first article loads its text, but no lines are built yet because
            // _wrapWidth is still 0. The first wrap happens when SetLayout is called.
            SelectedArticle = Articles.FirstOrDefault();
        }

        /// <summary>
        /// Reports whether any network interface is up; an exception from the query counts as
        /// offline.
        /// </summary>
        private static bool IsOnline()
        {
            try
            {
                return NetworkInterface.GetIsNetworkAvailable();
            }
            catch
            {
                return false;
            }
        }

        public PracticeArticle SelectedArticle
        {
            get => _selectedArticle;
            set
            {
                // Compared by reference, so selecting the same article again keeps its typed
                // progress. A null value clears the selection but leaves FullText and the lines as
                // they are.
                if (_selectedArticle == value) return;

                _selectedArticle = value;
                OnPropertyChanged(nameof(SelectedArticle));

                if (_selectedArticle != null)
                {
                    FullText = _selectedArticle.Content;
                    // Zeroing the recorded width makes ReflowLines rebuild even when the wrap
                    // width has not changed.
                    _lastWrapWidth = 0;
                    ResetArticleStats();
                    ReflowLines(keepTyped: false);
                }
            }
        }

        public string FullText
        {
            get => _fullText;
            set
            {
                if (_fullText == value) return;
                // Null is stored as an empty string, so readers never see null.
                _fullText = value ?? "";
                OnPropertyChanged(nameof(FullText));
            }
        }

        public void LoadFromPastedText(string text)
        {
            // Blank input is ignored. Otherwise each paste adds another Pasted Article entry, even
            // when the text repeats an earlier one.
            if (string.IsNullOrWhiteSpace(text)) return;

            var newArticle = new PracticeArticle
            {
                Title = "Pasted Article",
                Content = text.Trim()
            };

            Articles.Add(newArticle);
            SelectedArticle = newArticle;

            _lastWrapWidth = 0;
            ResetArticleStats();
            ReflowLines(keepTyped: false);
        }

        /// <summary>
        /// Read is offered only when idle; Pause and Stop only while reading or paused.
        /// </summary>
        public bool IsReadEnabled => !IsReading && !IsPaused;
        public bool IsPauseEnabled => IsReading || IsPaused;
        public bool IsStopEnabled => IsReading || IsPaused;

        /// <summary>
        /// These setters raise notifications even when the value is unchanged, so assigning the
        /// same flag still refreshes the command states.
        /// </summary>
        public bool IsReading
        {
            get => _isReading;
            set
            {
                _isReading = value;
                OnPropertyChanged(nameof(IsReading));
                RefreshButtons();
            }
        }

        public bool IsPaused
        {
            get => _isPaused;
            set
            {
                _isPaused = value;
                OnPropertyChanged(nameof(IsPaused));
                RefreshButtons();
                OnPropertyChanged(nameof(PauseButtonText));
            }
        }

        private void RefreshButtons()
        {
            ReadCommand.RaiseCanExecuteChanged();
            PauseCommand.RaiseCanExecuteChanged();
            StopCommand.RaiseCanExecuteChanged();

            OnPropertyChanged(nameof(IsReadEnabled));
            OnPropertyChanged(nameof(IsPauseEnabled));
            OnPropertyChanged(nameof(IsStopEnabled));
        }

        /// <summary>
        /// Returns a completed task at once; speech runs on _readTask, and WatchFinish handles its
        /// end. The session number taken here is what lets a later Stop or a new read disown this
        /// one.
        /// </summary>
        private Task ReadAsync()
        {
            // phiên mới
            int session = ++_readSessionId;
            // Clearing the flag lets this session's watcher end reading normally when speech
            // finishes.
            _stopRequested = false;

            IsReading = true;
            IsPaused = false;

            var text = FullText ?? "";
            if (string.IsNullOrWhiteSpace(text))
            {
                // Blank text goes through Stop, which undoes the IsReading set above and advances
                // the session again.
                Stop();
                return Task.CompletedTask;
            }

            // With no language selected, or with Auto Detect, DetectLanguageSimple picks the
            // locale from the text itself.
            var locale = SelectedTargetLanguage?.Locale ?? "auto";

            // The catches below see only exceptions thrown while SpeakAsync is being started. A
            // fault carried by the returned task is handled by WatchFinish instead.
            try
            {
                // QUAN TRỌNG: KHÔNG await để ReadAsync trả về ngay
                _readTask = _winTts.SpeakAsync(
                                text,
                                locale == "auto" ? DetectLanguageSimple(text) : locale
                            );

                // chạy watcher để xử lý finish/stop/error
                if (_readTask != null)
                    WatchFinish(_readTask, session);
            }
            catch (OperationCanceledException)
            {
                Stop();          // stop là bình thường
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Read failed:\n" + ex.Message, "TTS Error");
                Stop();
                return Task.CompletedTask;
            }

            RefreshButtons(); // UI update ngay
            return Task.CompletedTask;
        }

        public string PauseButtonText => IsPaused ? "Resume" : "Pause";

        /// <summary>
        /// Pausing happens at once. Resuming awaits the TTS service before the flags change back,
        /// so during that wait the button still shows Resume.
        /// </summary>
        private async Task TogglePauseAsync()
        {

            if (!IsPaused)
            {
                _winTts.Pause();
                IsPaused = true;
                IsReading = false;
            }
            else
            {
                await _winTts.ResumeAsync();
                IsPaused = false;
                IsReading = true;
            }

            RefreshButtons();
        }

        /// <summary>
        /// The flag is set and the session advanced before the TTS service is told to stop. A
        /// WatchFinish continuation that runs afterwards therefore finds a stale session and leaves
        /// the state alone. _stopRequested stays set until the next ReadAsync clears it.
        /// </summary>
        private void Stop()
        {
            _stopRequested = true;
            _readSessionId++; // vô hiệu hóa watcher cũ
            _winTts.Stop();

            IsReading = false;
            IsPaused = false;
            RefreshButtons();
        }

        /// <summary>
        /// async void lets ReadAsync start this without awaiting it, and exceptions from the task
        /// are caught here. Both outcomes pass through the dispatcher, so property changes happen
        /// on the UI thread.
        /// </summary>
        private async void WatchFinish(Task task, int session)
        {
            try { await task; }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // A failure from an older session is dropped silently; only the current
                    // session shows the error and resets the flags.
                    if (session != _readSessionId) return;

                    IsReading = false;
                    IsPaused = false;
                    RefreshButtons();

                    MessageBox.Show("Read failed:\n" + ex.Message, "TTS Error");
                });
                return;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                if (session != _readSessionId) return; // phiên cũ
                if (_stopRequested) return;            // đã stop
                if (IsPaused) return;                  // pause không coi là finish

                IsReading = false;
                IsPaused = false;
                RefreshButtons();
            });
        }

        public double Accuracy
        {
            get => _accuracy;
            set
            {
                if (_accuracy == value) return;
                _accuracy = value;
                OnPropertyChanged(nameof(Accuracy));
            }
        }

        public double WordsPerMinute
        {
            get => _wordsPerMinute;
            set
            {
                if (_wordsPerMinute == value) return;
                _wordsPerMinute = value;
                OnPropertyChanged(nameof(WordsPerMinute));
            }
        }

        /// <summary>
        /// Only TypedText changes trigger a recount, and each recount walks every line, so its cost
        /// grows with the article length.
        /// </summary>
        private void LineItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LineItem.TypedText))
            {
                UpdateArticleStats();
            }
        }

        private void ResetArticleStats()
        {
            _articleStarted = false;
            Accuracy = 0;
            WordsPerMinute = 0;
        }

        /// <summary>
        /// Accuracy is correct characters over all typed characters, compared position by position
        /// within each line, with curly and straight quotes treated alike. Characters typed past a
        /// line's target count as typed but never as correct. Example: 10 typed with 9 matching
        /// gives 90.
        /// </summary>
        private void UpdateArticleStats()
        {
            if (LineItems == null || LineItems.Count == 0)
            {
                Accuracy = 0;
                WordsPerMinute = 0;
                return;
            }

            int totalTypedChars = 0;
            int correctChars = 0;

            foreach (var item in LineItems)
            {
                var typed = item.TypedText ?? "";
                var target = item.TargetText ?? "";

                totalTypedChars += typed.Length;

                int compareLength = Math.Min(typed.Length, target.Length);

                for (int i = 0; i < compareLength; i++)
                {
                    if (AreTypingCharsEqual(typed[i], target[i]))
                        correctChars++;
                }
            }


            if (!_articleStarted && totalTypedChars > 0)
            {
                _articleStarted = true;
                _articleStartTime = DateTime.Now;
            }

            double accuracy = totalTypedChars == 0
                ? 0
                : (double)correctChars / totalTypedChars * 100.0;

            Accuracy = Math.Round(accuracy, 2);

            if (!_articleStarted)
            {
                WordsPerMinute = 0;
                return;
            }

            // Speed uses 5 characters per word over the minutes since the first keystroke,
            // counting right and wrong characters alike. Example: 250 typed characters after 2
            // minutes gives 250 / 5 / 2 = 25.
            double minutes = (DateTime.Now - _articleStartTime).TotalMinutes;

            // Guards the division when no time has elapsed or the clock has moved backwards.
            if (minutes <= 0)
            {
                WordsPerMinute = 0;
                return;
            }

            double wpm = (totalTypedChars / 5.0) / minutes;

            WordsPerMinute = Math.Round(wpm, 2);
        }

        /// <summary>
        /// Takes the available width and DPI scale; a non-positive scale falls back to 1.
        /// Rewrapping keeps typed text, and force rebuilds even when the width is unchanged.
        /// </summary>
        public void SetLayout(double wrapWidth, double pixelsPerDip, bool force = false)
        {
            _wrapWidth = wrapWidth;
            _pixelsPerDip = pixelsPerDip <= 0 ? 1.0 : pixelsPerDip;

            if (force) _lastWrapWidth = 0;

            ReflowLines(keepTyped: true);
        }

        public int CurrentLineIndex => _currentLineIndex;

        public void SetCurrentLine(int index)
        {
            // Out-of-range indexes are ignored and leave the current line unchanged.
            if (index < 0 || index >= LineItems.Count) return;

            // The old index is range-checked because LineItems may have been rebuilt with fewer
            // lines since it was set.
            if (_currentLineIndex >= 0 && _currentLineIndex < LineItems.Count)
                LineItems[_currentLineIndex].IsCurrent = false;

            _currentLineIndex = index;
            LineItems[_currentLineIndex].IsCurrent = true;
        }

        public void DeleteArticle()
        {
            // Setting the selection to null does not touch FullText, so the text and lines are
            // emptied explicitly here.
            SelectedArticle = null;
            FullText = "";
            LineItems.Clear();
            _lastWrapWidth = 0;
            ResetArticleStats();
        }

        public void LoadFromFile(string filePath)
        {
            // The extension is lower-cased so that .TXT or .Docx still match. Any other extension
            // yields empty text.
            var ext = Path.GetExtension(filePath).ToLowerInvariant();

            string text = ext switch
            {
                ".txt" => ReadTextFileSmart(filePath),
                ".docx" => ReadDocx(filePath),
                ".pdf" => ReadPdf(filePath),
                _ => ""
            };

            FullText = text;

            // For blank or unsupported input, FullText is now empty but no reflow runs, so
            // LineItems keeps its previous lines until the next rebuild.
            if (string.IsNullOrWhiteSpace(FullText))
                return;

            // The file is no article of the list, so choosing an article again reloads it.
            SelectedArticle = null;
            _lastWrapWidth = 0;
            ResetArticleStats();
            ReflowLines(keepTyped: false);
        }




        /// <summary>
        /// Rebuilds LineItems from FullText at the current wrap width. With keepTyped, text already
        /// typed moves onto the new lines by its place in the article. Without it, the lines start
        /// empty and the first line becomes current.
        /// </summary>
        private void ReflowLines(bool keepTyped)
        {
            // Empty text clears everything. Handlers are detached first, so the old items stop
            // reporting typing.
            if (string.IsNullOrWhiteSpace(FullText))
            {
                foreach (var old in LineItems)
                    old.PropertyChanged -= LineItem_PropertyChanged;

                LineItems.Clear();
                _lastWrapWidth = 0;
                Accuracy = 0;
                WordsPerMinute = 0;
                _articleStarted = false;
                return;
            }

            var wrapWidth = _wrapWidth;
            // A width of 1 or less means no layout has been reported yet, and the lines stay as
            // they are until SetLayout supplies one.
            if (wrapWidth <= 1) return;

            // _lastWrapWidth records the clamped value, so widths of 150 and 180 both count as 200
            // and the second does not rebuild.
            if (wrapWidth < 200) wrapWidth = 200;

            // Changes under one pixel are ignored once lines exist. Callers that need a rebuild
            // regardless zero _lastWrapWidth first.
            if (LineItems.Count > 0 && Math.Abs(wrapWidth - _lastWrapWidth) < 1)
                return;

            _lastWrapWidth = wrapWidth;

            // Backup typed by place in the article, so it stays with its target characters when the
            // line breaks move. With place counting the non-space characters, key 3*place+2 holds
            // what was typed for that character, 3*place+1 for the space before it, and 3*place
            // what was typed past the end of a line that breaks before it.
            var oldTyped = new Dictionary<int, string>();
            // Example: old lines "ab cd" and "ef" typed as "ab cd" and "e" give keys 2:a, 5:b,
            // 7:space, 8:c, 11:d and 14:e. place rises only on non-space target characters, so a
            // space and any overflow share the place of the next character.
            int place = 0;
            if (keepTyped)
            {
                foreach (var line in LineItems)
                {
                    var typed = line.TypedText ?? "";
                    var target = line.TargetText ?? "";
                    for (int p = 0; p < Math.Max(typed.Length, target.Length); p++)
                    {
                        // Every position past the target end maps to the same key 3*place, so
                        // several extra characters are joined there in typing order.
                        int key = p >= target.Length ? 3 * place : target[p] == ' ' ? 3 * place + 1 : 3 * place + 2;
                        if (p < typed.Length)
                            oldTyped[key] = oldTyped.GetValueOrDefault(key, "") + typed[p];
                        if (key % 3 == 2) place++;
                    }
                }
            }

            // Unsubscribe old handlers
            foreach (var old in LineItems)
                old.PropertyChanged -= LineItem_PropertyChanged;

            // Build new wrapped lines
            var newTargets = SplitByPixelWidth(
                FullText,
                maxWidth: wrapWidth,
                fontSize: FontSize,
                fontFamily: FontFamilyName);

            // Recreate LineItems (an toàn cho typing)
            LineItems.Clear();

            // place is recounted from zero over the new targets in the same way, so each non-space
            // target character finds the key it had before.
            place = 0;
            for (int i = 0; i < newTargets.Count; i++)
            {
                // An untyped place before typed ones, such as a break that became a space, is
                // filled with a space so the typed characters keep their places.
                var typed = new StringBuilder();
                // gap counts target characters with nothing typed since the last match, and a
                // trailing gap is never padded. A plain space typed where a space became a break
                // is dropped, since the new line needs none there. Example: "ab cd" typed as "ab
                // c" and split into "ab" and "cd" gives "ab" and "c".
                int gap = 0;
                foreach (var c in newTargets[i])
                {
                    int key = c == ' ' ? 3 * place + 1 : 3 * place + 2;
                    // A space also takes text that was typed past the end of an old line which
                    // broke at this place. Continuing the example, rewrapping to "ab cd ef" finds
                    // nothing for the space before e. That gap of 1 becomes a filler space, giving
                    // the typed text "ab cd e".
                    if (oldTyped.TryGetValue(key, out var t) || (c == ' ' && oldTyped.TryGetValue(3 * place, out t)))
                    {
                        typed.Append(' ', gap).Append(t);
                        gap = 0;
                    }
                    else
                        gap++;
                    if (c != ' ') place++;
                }

                // What was typed past the end, or for a space that is now a break, ends the line.
                if (oldTyped.TryGetValue(3 * place, out var rest) || (oldTyped.TryGetValue(3 * place + 1, out rest) && rest != " "))
                    typed.Append(' ', gap).Append(rest);

                var item = new LineItem
                {
                    TargetText = newTargets[i],
                    TypedText = typed.ToString()
                };

                // Each new item is subscribed so that typing on it updates the statistics; the old
                // items were detached above.
                item.PropertyChanged += LineItem_PropertyChanged;
                LineItems.Add(item);
            }

            // New text starts at its first line. On a rewrap the current line index is clamped
            // because rewrapping can reduce the number of lines.
            if (LineItems.Count > 0)
                SetCurrentLine(keepTyped ? Math.Min(_currentLineIndex, LineItems.Count - 1) : 0);
            else
                _currentLineIndex = 0;
            // Statistics are recomputed from the carried-over typed text, so a rewrap leaves
            // accuracy current.
            UpdateArticleStats();
        }

        /// <summary>
        /// Strict UTF-8 throws on invalid bytes, which is what lets the code fall back to the
        /// system's ANSI code page. The last attempt only runs if both reads threw.
        /// </summary>
        private static string ReadTextFileSmart(string path)
        {
            // 1) Thử UTF-8 (throw nếu không phải UTF-8 hợp lệ)
            try
            {
                var utf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
                // A UTF-8 byte order mark is still honored; without one, any invalid byte sequence
                // throws and moves on to the next attempt.
                return File.ReadAllText(path, utf8);
            }
            catch { }

            // 2) Thử lại với code page ANSI của hệ thống (Encoding.Default là UTF-8 trên .NET)
            try
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                return File.ReadAllText(path, Encoding.GetEncoding(0));
            }
            catch { }

            // 3) Fallback cuối: tự đoán BOM (UTF-16...) hoặc Default
            using var sr = new StreamReader(path, detectEncodingFromByteOrderMarks: true);
            return sr.ReadToEnd();
        }

        /// <summary>
        /// Returns the width of s in device-independent units for the given font and the current
        /// DPI scale, trailing whitespace included.
        /// </summary>
        private double Measure(string s, double fontSize, string fontFamily)
        {
            var ft = new FormattedText(
                s,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(new FontFamily(fontFamily), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                fontSize,
                Brushes.Black,
                _pixelsPerDip);

            return ft.WidthIncludingTrailingWhitespace;
        }


        /// <summary>
        /// Greedy wrap per paragraph: each token is appended while the measured line still fits
        /// maxWidth; otherwise the line is emitted and the token starts the next one. Paragraph
        /// breaks always end a line and blank paragraphs vanish, so no target line is empty or
        /// contains a line break.
        /// </summary>
        private List<string> SplitByPixelWidth(string text, double maxWidth, double fontSize, string fontFamily)
        {
            text = text.Replace("\r\n", "\n").Replace("\r", "\n");
            var paragraphs = text.Split('\n');

            var lines = new List<string>();

            foreach (var para in paragraphs)
            {
                var p = para.TrimEnd();
                if (string.IsNullOrWhiteSpace(p)) continue;

                bool hasSpace = p.Contains(' ');
                // Splitting on spaces with empty entries removed collapses runs of spaces and
                // drops leading ones, so target lines hold single spaces only. A paragraph without
                // spaces is wrapped one character at a time.
                var tokens = hasSpace
                    ? p.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    : p.Select(ch => ch.ToString()).ToArray(); // không có space: để mỗi ký tự là 1 token

                string current = "";

                foreach (var token in tokens)
                {
                    var candidate = hasSpace
                        ? (string.IsNullOrEmpty(current) ? token : current + " " + token)
                        : (current + token);

                    if (Measure(candidate, fontSize, fontFamily) <= maxWidth)
                    {
                        current = candidate;
                        continue;
                    }

                    // đưa current xuống dòng mới
                    if (!string.IsNullOrEmpty(current))
                        lines.Add(current);

                    // nếu token dài hơn maxWidth -> hard cut theo pixel
                    if (Measure(token, fontSize, fontFamily) > maxWidth)
                    {
                        // A token wider than a whole line is cut into chunks that fit, each on its
                        // own line. The next token then starts a fresh line rather than joining
                        // the last chunk.
                        foreach (var c in HardCut(token, maxWidth, fontSize, fontFamily))
                            lines.Add(c);
                        current = ""; // bắt đầu dòng mới
                    }
                    else
                    {
                        current = token;
                    }
                }

                if (!string.IsNullOrEmpty(current))
                    lines.Add(current);
            }

            return lines;
        }

        /// <summary>
        /// Chunks grow one character at a time while they fit. A single character wider than
        /// maxWidth still becomes a chunk of its own, so no character is lost and the loop always
        /// advances.
        /// </summary>
        private IEnumerable<string> HardCut(string word, double maxWidth, double fontSize, string fontFamily)
        {
            var chunks = new List<string>();
            var chunk = "";
            foreach (char ch in word)
            {
                var candidate = chunk + ch;
                if (Measure(candidate, fontSize, fontFamily) <= maxWidth)
                {
                    chunk = candidate;
                }
                else
                {
                    if (!string.IsNullOrEmpty(chunk)) chunks.Add(chunk);
                    chunk = ch.ToString();
                }
            }
            if (!string.IsNullOrEmpty(chunk)) chunks.Add(chunk);
            return chunks;
        }


        private static string ReadDocx(string path)
        {
            // Opened read-only; a document without a main part or body yields empty text.
            using var doc = WordprocessingDocument.Open(path, false);
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body == null) return "";

            // Chỉ lấy text của paragraphs (bỏ bảng/hình)
            var paragraphs = body.Elements<Paragraph>()
                                 .Select(p => p.InnerText?.Trim())
                                 .Where(s => !string.IsNullOrWhiteSpace(s));

            // Each non-blank paragraph becomes one line, which SplitByPixelWidth later wraps as a
            // paragraph of its own.
            return string.Join("\n", paragraphs);
        }

        private static string ReadPdf(string path)
        {
            using var pdf = PdfDocument.Open(path);
            var sb = new StringBuilder();
            foreach (var page in pdf.GetPages())
            {
                // A line break follows each page's text, so a page boundary always ends a
                // paragraph in the wrapped output.
                sb.AppendLine(page.Text);
            }
            return sb.ToString();
        }



        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Complete only when every line's typed text has exactly the target length and matches it
        /// character by character, with quotes normalized. An extra or missing character anywhere
        /// returns false, and so does an article with no lines.
        /// </summary>
        public bool IsArticleCompleted()
        {
            if (LineItems == null || LineItems.Count == 0)
                return false;

            foreach (var item in LineItems)
            {
                var typed = item.TypedText ?? "";
                var target = item.TargetText ?? "";

                if (typed.Length != target.Length)
                    return false;

                for (int i = 0; i < typed.Length; i++)
                {
                    if (!AreTypingCharsEqual(typed[i], target[i]))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Curly double and single quotes map to their straight forms. A straight quote typed on a
        /// keyboard then matches a curly quote in the article, and the reverse.
        /// </summary>
        private char NormalizeQuoteChar(char c)
        {
            return c switch
            {
                '“' => '"',
                '”' => '"',
                '‘' => '\'',
                '’' => '\'',
                _ => c
            };
        }

        private bool AreTypingCharsEqual(char typedChar, char targetChar)
        {
            return NormalizeQuoteChar(typedChar) == NormalizeQuoteChar(targetChar);
        }

        public LanguageOption SelectedTargetLanguage
        {
            get => _selectedTargetLanguage;
            set
            {
                if (_selectedTargetLanguage == value)
                    return;

                _selectedTargetLanguage = value;
                OnPropertyChanged(nameof(SelectedTargetLanguage));
            }
        }

        /// <summary>
        /// Guesses a TTS locale from script counts over at most 400 sampled characters. Whitespace
        /// and digits are skipped without being counted; punctuation counts as sampled but scores
        /// nothing. Fewer than 10 sampled characters gives en-US.
        /// </summary>
        private string DetectLanguageSimple(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "en-US";

            int zhScore = 0;
            int jaScore = 0;
            int koScore = 0;
            int arabicScore = 0;
            int hebrewScore = 0;
            int hindiScore = 0;
            int thaiScore = 0;
            int greekScore = 0;
            int cyrillicScore = 0;
            int uaScore = 0;
            int vietnameseMarkScore = 0;
            int latinScore = 0;

            int sampled = 0;

            // A score is strong at 3 or more, or at one tenth of the sample by integer division.
            // With at least 10 sampled characters that tenth is at least 1, so a zero score is
            // never strong. Example: 15 sampled gives 15 / 10 = 1, so a single Japanese-range
            // character already decides.
            bool Strong(int score)
            {
                return score >= 3 || (score >= sampled / 10);
            }

            foreach (var ch in text)
            {
                if (sampled >= 400)
                    break;

                if (char.IsWhiteSpace(ch) || char.IsDigit(ch))
                    continue;

                // Each sampled character scores for at most one script: the first group below
                // whose ranges contain it.
                sampled++;

                // Korean
                if (IsInRange(ch, 0xAC00, 0xD7AF) ||
                    IsInRange(ch, 0x1100, 0x11FF) ||
                    IsInRange(ch, 0x3130, 0x318F))
                {
                    koScore++;
                    continue;
                }

                // Japanese
                if (IsInRange(ch, 0x3040, 0x309F) ||
                    IsInRange(ch, 0x30A0, 0x30FF) ||
                    IsInRange(ch, 0x31F0, 0x31FF) ||
                    ch == 0x30FC || ch == 0x3005 ||
                    ch == 0x309D || ch == 0x309E)
                {
                    jaScore++;
                    continue;
                }

                // Chinese
                if (IsInRange(ch, 0x4E00, 0x9FFF) ||
                    IsInRange(ch, 0x3400, 0x4DBF))
                {
                    zhScore++;
                    continue;
                }

                // Cyrillic / Ukrainian
                if (IsInRange(ch, 0x0400, 0x04FF) ||
                    IsInRange(ch, 0x0500, 0x052F))
                {
                    cyrillicScore++;

                    if ("ІіЇїЄєҐґ".IndexOf(ch) >= 0)
                        uaScore++;

                    continue;
                }

                // Greek
                if (IsInRange(ch, 0x0370, 0x03FF))
                {
                    greekScore++;
                    continue;
                }

                // Arabic
                if (IsInRange(ch, 0x0600, 0x06FF) ||
                    IsInRange(ch, 0x0750, 0x077F))
                {
                    arabicScore++;
                    continue;
                }

                // Hebrew
                if (IsInRange(ch, 0x0590, 0x05FF))
                {
                    hebrewScore++;
                    continue;
                }

                // Hindi
                if (IsInRange(ch, 0x0900, 0x097F))
                {
                    hindiScore++;
                    continue;
                }

                // Thai
                if (IsInRange(ch, 0x0E00, 0x0E7F))
                {
                    thaiScore++;
                    continue;
                }

                // Latin-family / Vietnamese
                if ((ch >= 'A' && ch <= 'Z') ||
                    (ch >= 'a' && ch <= 'z') ||
                    IsInRange(ch, 0x00C0, 0x024F))
                {
                    latinScore++;

                    // Vietnamese real accents only
                    if ("ăâêôơưđĂÂÊÔƠƯĐ".IndexOf(ch) >= 0)
                        vietnameseMarkScore += 2;

                    if (IsInRange(ch, 0x1EA0, 0x1EFF))
                        vietnameseMarkScore += 2;
                }
            }

            if (sampled < 10)
                return "en-US";

            // Japanese is checked before Chinese because Japanese text also holds characters from
            // the Chinese ranges. Chinese wins only when no Japanese-range or Korean-range
            // character was seen at all.
            if (Strong(jaScore))
                return "ja-JP";

            if (Strong(koScore))
                return "ko-KR";

            if (Strong(zhScore) &&
                jaScore == 0 &&
                koScore == 0)
                return "zh-CN";

            if (Strong(arabicScore))
                return "ar-SA";

            if (Strong(hebrewScore))
                return "he-IL";

            if (Strong(hindiScore))
                return "hi-IN";

            if (Strong(thaiScore))
                return "th-TH";

            if (Strong(greekScore))
                return "el-GR";

            if (Strong(cyrillicScore))
            {
                // A single letter from the Ukrainian set anywhere in the sample is enough to
                // choose uk-UA over ru-RU.
                if (uaScore >= 1)
                    return "uk-UA";

                return "ru-RU";
            }

            // Vietnamese needs at least 20 Latin letters and a mark score of 4, reached for
            // example by two letters from the mark string. 30 Latin letters with only one such
            // letter still give en-US.
            if (latinScore >= 20 &&
                vietnameseMarkScore >= 4)
                return "vi-VN";

            // Latin text that is not judged Vietnamese, and any script whose score is not strong,
            // is read as en-US.
            return "en-US";
        }
        /// <summary>
        /// Inclusive at both ends, comparing the char's UTF-16 code unit.
        /// </summary>
        private static bool IsInRange(char c, int start, int end)
        {
            return c >= start && c <= end;
        }

        /// <summary>
        /// Locale is the value passed to the TTS service, where "auto" means the language is
        /// detected from the text.
        /// </summary>
        public class LanguageOption
        {
            public string DisplayName { get; set; } = "";
            public string Locale { get; set; } = "en-US";
            public string Voice { get; set; }
        }

    }
}
