// Stand-in for Revit's API, written from this project's callers (not from Autodesk's API): transactions.
// Start records the document's state; RollBack (or disposing a started one) puts it back.
namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private Action _undo;
        private FailureHandlingOptions _failureHandlingOptions = new();

        public Transaction(Document document) : this(document, string.Empty) { }
        public Transaction(Document document, string name) { _document = document; Name = name; }

        private string Name { get; set; }
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status is TransactionStatus.Committed or TransactionStatus.RolledBack;
        public FailureHandlingOptions GetFailureHandlingOptions() => _failureHandlingOptions;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _failureHandlingOptions = options;

        public TransactionStatus Start(string name) { Name = name; return Start(); }

        public TransactionStatus Start()
        {
            // A finished transaction may be started again (PhaseSequenceCheck restarts one per pick).
            if (_status == TransactionStatus.Started) throw new InvalidOperationException("The transaction has already been started.");
            if (_document.OpenTransaction != null) throw new InvalidOperationException("Starting a new transaction is not permitted. Another transaction is open.");
            _undo = _document.Snapshot();
            _document.OpenTransaction = this;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            // Revit acts on the preprocessor's answer and rolls back on ProceedWithRollBack; this
            // stub calls it with an accessor that holds no failures, ignores what it returns and
            // always commits.
            _failureHandlingOptions.Preprocessor?.PreprocessFailures(new FailuresAccessor());
            _document.OpenTransaction = null;
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            _undo();
            _document.OpenTransaction = null;
            return _status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    /// <summary>A part of an open transaction that can be rolled back alone.</summary>
    public class SubTransaction : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private Action _undo;

        public SubTransaction(Document document) { _document = document; }

        public TransactionStatus GetStatus() => _status;

        public TransactionStatus Start()
        {
            if (_document.OpenTransaction == null) throw new InvalidOperationException("A sub-transaction needs an open transaction.");
            if (_status != TransactionStatus.Uninitialized) throw new InvalidOperationException("The sub-transaction has already been started.");
            _undo = _document.Snapshot();
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The sub-transaction has not been started.");
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The sub-transaction has not been started.");
            _undo();
            return _status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    /// <summary>Groups transactions; RollBack undoes all of them, Assimilate/Commit keep them.</summary>
    public class TransactionGroup : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private Action _undo;

        public TransactionGroup(Document document) : this(document, string.Empty) { }
        public TransactionGroup(Document document, string name) { _document = document; Name = name; }

        private string Name { get; }
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status is TransactionStatus.Committed or TransactionStatus.RolledBack;

        public TransactionStatus Start()
        {
            if (_status != TransactionStatus.Uninitialized) throw new InvalidOperationException("The transaction group has already been started.");
            if (_document.OpenTransaction != null) throw new InvalidOperationException("A transaction group cannot start while a transaction is open.");
            _undo = _document.Snapshot();
            return _status = TransactionStatus.Started;
        }

        private TransactionStatus End(bool undo)
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction group has not been started.");
            if (_document.OpenTransaction != null) throw new InvalidOperationException("A transaction is still open in the group.");
            if (undo) _undo();
            return _status = undo ? TransactionStatus.RolledBack : TransactionStatus.Committed;
        }

        public TransactionStatus Commit() => End(false);
        /// <summary>
        /// In Revit, Assimilate merges the group's transactions into one undo entry, while Commit
        /// keeps them separate; this stub keeps no undo history, so both just end the group as
        /// Committed.
        /// </summary>
        public TransactionStatus Assimilate() => End(false);
        public TransactionStatus RollBack() => End(true);

        public void Dispose()
        {
            if (_status == TransactionStatus.Started && _document.OpenTransaction == null) RollBack();
        }
    }

    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public enum FailureProcessingResult { Continue, ProceedWithRollBack, ProceedWithCommit, WaitForUserInput }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
    }

    /// <summary>The failures posted during a transaction; the stand-in posts none.</summary>
    public class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> _messages = new();
        internal FailuresAccessor() { }
        public IList<FailureMessageAccessor> GetFailureMessages() => _messages.ToList();
        public void DeleteWarning(FailureMessageAccessor failure) => _messages.Remove(failure);
    }

    public class FailureMessageAccessor
    {
        private readonly string _description;
        private readonly FailureSeverity _severity;
        internal FailureMessageAccessor(string description, FailureSeverity severity) { _description = description; _severity = severity; }
        public string GetDescriptionText() => _description;
        public FailureSeverity GetSeverity() => _severity;
    }
}
