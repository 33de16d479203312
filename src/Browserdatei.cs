using Wellavik.UI.Dienste;

namespace Wellavik.UI.Hosts.Browser;

/// <summary>Eine gewählte, abgelegte oder zum Speichern bestimmte Datei der
/// Seite. Gelesen, geschrieben und beendet wird sie über ihre Fläche.</summary>
internal sealed class Browserdatei : Datei
{
    private readonly BrowserFenster _fenster;
    private readonly int _anfrage;
    private readonly int _index;
    private readonly bool _schreibbar;

    public Browserdatei(BrowserFenster fenster, int anfrage, int index, string name, long? groesse, bool schreibbar)
        : base(name, groesse)
    {
        _fenster = fenster;
        _anfrage = anfrage;
        _index = index;
        _schreibbar = schreibbar;
    }

    /// <summary>Liest die Bytes der Datei von vorn.</summary>
    public override Stream OeffneLesen() => new Strom(this, false);

    /// <summary>Schreibt die Datei; nur ein Speicherziel nimmt Bytes an.</summary>
    public override Stream OeffneSchreiben() => _schreibbar
        ? new Strom(this, true)
        : throw new NotSupportedException("Die Datei ist nur zu lesen.");

    /// <summary>
    /// Reads and writes run synchronously on the surface's thread; disposing ends the file at the
    /// page once, which for a written file hands its bytes on.
    /// </summary>
    private sealed class Strom : Stream
    {
        private readonly Browserdatei _datei;
        private readonly bool _schreiben;
        private long _stelle;
        private bool _zu;

        public Strom(Browserdatei datei, bool schreiben)
        {
            _datei = datei;
            _schreiben = schreiben;
        }

        public override bool CanRead => !_zu && !_schreiben;
        public override bool CanSeek => false;
        public override bool CanWrite => !_zu && _schreiben;
        public override long Length => _datei.Groesse ?? throw new NotSupportedException();

        public override long Position
        {
            get => _stelle;
            set => throw new NotSupportedException();
        }

        public override int Read(Span<byte> ziel)
        {
            ObjectDisposedException.ThrowIf(_zu, this);
            if (_schreiben) throw new NotSupportedException();
            if (ziel.IsEmpty) return 0;
            // The page answers -1 for a file it no longer holds, 0 at the end.
            var gelesen = _datei._fenster.HoleDatei(_datei._anfrage, _datei._index, _stelle, ziel);
            if (gelesen < 0) throw new IOException("Die Datei ist nicht mehr zu lesen.");
            gelesen = Math.Min(gelesen, ziel.Length);
            _stelle += gelesen;
            return gelesen;
        }

        public override void Write(ReadOnlySpan<byte> daten)
        {
            ObjectDisposedException.ThrowIf(_zu, this);
            if (!_schreiben) throw new NotSupportedException();
            _datei._fenster.SchreibeDatei(_datei._anfrage, _datei._index, daten);
            _stelle += daten.Length;
        }

        public override int Read(byte[] puffer, int stelle, int anzahl) => Read(puffer.AsSpan(stelle, anzahl));

        public override void Write(byte[] puffer, int stelle, int anzahl) => Write(puffer.AsSpan(stelle, anzahl));

        public override ValueTask<int> ReadAsync(Memory<byte> ziel, CancellationToken abbruch = default)
            => abbruch.IsCancellationRequested ? ValueTask.FromCanceled<int>(abbruch) : new(Read(ziel.Span));

        public override ValueTask WriteAsync(ReadOnlyMemory<byte> daten, CancellationToken abbruch = default)
        {
            if (abbruch.IsCancellationRequested) return ValueTask.FromCanceled(abbruch);
            Write(daten.Span);
            return ValueTask.CompletedTask;
        }

        public override void Flush() { }

        public override long Seek(long versatz, SeekOrigin ursprung) => throw new NotSupportedException();

        public override void SetLength(long laenge) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (!_zu)
            {
                _zu = true;
                _datei._fenster.BeendeDatei(_datei._anfrage, _datei._index, _schreiben);
            }
            base.Dispose(disposing);
        }
    }
}
