using System;
using System.Windows;

namespace item.Translation
{
    /// <summary>
    /// Enables communication between the engine, its language providers and users interested in CultureChanged
    /// events.
    /// </summary>
    public class CultureEventManager : WeakEventManager
    {
        /// <summary>
        /// Returns the manager's Singleton instance that is used indirectly by all parties which are
        /// interested in TranslationEngine's CultureChanged events. This approach ensures that the
        /// communication is based on weak references between all participants.
        /// </summary>
        private static CultureEventManager Instance
        {
            get
            {
                // GetCurrentManager returns null until the first caller registers an instance with
                // SetCurrentManager, so the first subscriber creates the shared manager.
                Type managerType = typeof(CultureEventManager);
                CultureEventManager manager = (CultureEventManager)WeakEventManager.GetCurrentManager(managerType);

                if (manager == null)
                {
                    manager = new CultureEventManager();
                    WeakEventManager.SetCurrentManager(managerType, manager);
                }

                return manager;
            }
        }

        /// <summary>
        /// Binds to the translation engine's CultureChanged event. The EventHandler is using a WeakReference
        /// so that subscribing parties do not have to unsubscribe from the event.
        /// </summary>
        /// <remarks>This method is called internally when a new subscriber is added.</remarks>
        protected override void StartListening(object source)
        {
            // Engine is null until TranslationEngine.Initialize has run; a subscriber added before
            // that is kept, but no engine event is hooked up for it.
            if (TranslationEngine.Engine != null)
                TranslationEngine.Engine.CultureChanged += OnCultureChanged;
        }

        /// <summary>
        /// Cancels the binding to the translation engine's CultureChanged event.
        /// </summary>
        /// <remarks>This method is called internally when a subscriber is removed.</remarks>
        protected override void StopListening(object source)
        {
            if (TranslationEngine.Engine != null)
                TranslationEngine.Engine.CultureChanged -= OnCultureChanged;
        }



        /// <summary>
        /// Engine's CultureChanged event handler.
        /// This handler forwards CultureChanged events to subscribers.
        /// </summary>
        /// <param name="sender">The engine i.e. the translation list sending the events</param>
        /// <param name="args">The event arguments to be passed to subscribers</param>
        private void OnCultureChanged(object sender, EventArgs args)
        {
            // DeliverEvent passes the event only to handlers registered for this sender, and the
            // engine is the source key used in Add and Remove.
            DeliverEvent(sender, args);
        }


        /// <summary>
        /// Subscribe a handler to the TranslationEngine's CultureChanged event.
        /// </summary>
        /// <param name="handler">The handler subscribng</param>
        public static void Add(EventHandler handler)
        {
            // Every handler is registered under the same engine source, so StartListening runs
            // once, when the first handler for that source is added.
            TranslationEngine engine = TranslationEngine.Engine;

            // A null handler is ignored rather than passed on to the weak event manager.
            if (handler != null)
                Instance.ProtectedAddHandler(engine, handler);
        }

        /// <summary>
        /// Unsubscribe a handler from the TranslationEngine's CultureChanged event.
        /// </summary>
        /// <param name="handler">The subscribed handler</param>
        public static void Remove(EventHandler handler)
        {
            // The engine has to be the same instance as in Add, or the handler is not found under
            // its source and stays registered.
            TranslationEngine engine = TranslationEngine.Engine;

            if (handler != null)
                Instance.ProtectedRemoveHandler(engine, handler);
        }

    }
}
