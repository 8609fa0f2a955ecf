using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace TextSearch.Process.Index
{
    /// <summary>
    /// Class responsible for consolidating index update operations
    /// </summary>
    internal class SearchIndexCommit : IDisposable
    {
        /// <summary>
        /// A tick commits only after 2 s with no write. After a last write at t = 0, the commit
        /// comes on the first tick at or after t = 2 s, so within about 2–7 s. Steady writes under
        /// 2 s apart keep postponing it.
        /// </summary>
        private const int DEFAULT_TIMER_PERIOD = 5000;
        private const int DEFAULT_COMMIT_TIMEOUT = 2000;
        
        /// <summary>
        /// Максимальное кол-во файлов для обработки, перечень которых будет храниться после окончания обработки. 
        /// Если кол-во обработанных документов превысит это число, сработает процедура очистки кэша файлов.
        /// </summary>
        private const int MAX_FILES_TO_KEEP_BEFORE_CLEAN = 10;

        private readonly IIndexWriter _writer;
        private readonly Timer _timer;
        private readonly TimeSpan _commitTimeout;
        private DateTime _lastWriteTime;
        private readonly ILog _logger;

        /// <summary>
        /// Очередь обработанных моделей, файлы которых нужно удалить
        /// </summary>
        private readonly Queue<Model> _modelsToClean = new Queue<Model>();

        private readonly object _locker = new object();

        public SearchIndexCommit(IIndexWriter writer, int timerPeriod = DEFAULT_TIMER_PERIOD, int commitTimeout = DEFAULT_COMMIT_TIMEOUT)
        {
            _writer = writer;
            _commitTimeout = TimeSpan.FromMilliseconds(commitTimeout);
            _timer = new Timer(OnTick, null, timerPeriod, timerPeriod);
            _logger = LogManager.GetLogger(typeof(SearchIndexCommit));
        }

        /// <summary>
        /// Записать обработанный файл в накопитель
        /// </summary>
        /// <param name="model">Файл, записываемый в накопитель</param>
        public void OnWriteActivity(Model model = null)
        {
            // Every write, with or without a model, restarts the quiet period before a commit.
            _lastWriteTime = DateTime.UtcNow;
            
            if (model is not null)
            {
                // The queue is shared with the timer thread's Commit.
                lock (_locker)
                {
                    _modelsToClean.Enqueue(model);
                    // Past the limit the pending changes are committed before the files go.
                    if (_modelsToClean.Count > MAX_FILES_TO_KEEP_BEFORE_CLEAN)
                        Commit();
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread; overlapping ticks are serialised by the lock in Commit.
        /// </summary>
        private void OnTick(object state)
        {
            if (DateTime.UtcNow - _lastWriteTime < _commitTimeout)
                return;
            
            Commit();
        }

        private void Commit()
        {
            lock (_locker)
            {
                // Skips the commit when nothing changed since the last one.
                if (_writer.HasUncommittedChanges())
                    _writer.Commit();
                
                // Files are deleted here only after their index changes have been committed.
                CleanupModels();
            }
        }

        /// <summary>
        /// Удаляем файлы всех накопленных на данный момент моделей и очищаем очередь
        /// </summary>
        private void CleanupModels()
        {
            // Caller must hold _locker. Failed models are re-queued after the loop; re-queuing
            // inside it would never empty the queue.
            var failedModels = new List<Model>();

            while (_modelsToClean.Count > 0)
            {
                var model = _modelsToClean.Dequeue();

                try
                {
                    // Null entries and files already gone are dropped, not retried.
                    if (model is null || !File.Exists(model.Filename))
                        continue;
                    
                    _logger.Debug("deleting file: " + model.Filename);
                    File.Delete(model.Filename);
                }
                catch (IOException ex)
                {
                    _logger.Error("failed to delete file: " + model?.Filename);
                    _logger.Error(ex);
                    failedModels.Add(model);
                }
            }

            //обратно добавляем в очередь
            foreach (var failedModel in failedModels)
                _modelsToClean.Enqueue(failedModel);
        }

        /// <summary>
        /// Stop the timer, then commit once more so pending changes and deletions are not left
        /// behind. This must run while the writer is still open.
        /// </summary>
        public void Dispose()
        {
            _timer.Dispose();
            Commit();
        }
    }
}
