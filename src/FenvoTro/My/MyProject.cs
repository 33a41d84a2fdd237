/*
 * Supplies the My-style accessors Computer, Application, User and WebServices, each returning an
 * object that a generic provider creates on first access. The provider keeps that object in a
 * [ThreadStatic] field, so each thread gets its own instance of each type and no locking is
 * needed. MyWebServices is a grouping class whose attribute names its create and dispose helpers
 * for SoapHttpClientProtocol types. Its overridden object members only forward to the base
 * implementation and are hidden from the editor.
 */
namespace FenvoTro.My {
    using System;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("MyTemplate", "11.0.0.0")]
    [global::Microsoft.VisualBasic.HideModuleNameAttribute()]
    internal static class MyProject {
        
        /// <summary>
        /// Each provider is typed by a different T, so each keeps its own per-thread slot; two
        /// providers with the same T would share one.
        /// </summary>
        private static readonly ThreadSafeObjectProvider<global::FenvoTro.My.MyComputer> m_ComputerObjectProvider = new ThreadSafeObjectProvider<global::FenvoTro.My.MyComputer>();
        
        private static readonly ThreadSafeObjectProvider<global::FenvoTro.My.MyApplication> m_AppObjectProvider = new ThreadSafeObjectProvider<global::FenvoTro.My.MyApplication>();

        private static readonly ThreadSafeObjectProvider<Microsoft.VisualBasic.ApplicationServices.User> m_UserObjectProvider = new ThreadSafeObjectProvider<Microsoft.VisualBasic.ApplicationServices.User>();
        
        private static readonly ThreadSafeObjectProvider<global::FenvoTro.My.MyProject.MyWebServices> m_MyWebServicesObjectProvider = new ThreadSafeObjectProvider<global::FenvoTro.My.MyProject.MyWebServices>();

        /// <summary>
        /// A second thread reading this property gets a different MyComputer object, because the
        /// value comes from a per-thread field.
        /// </summary>
        [global::System.ComponentModel.Design.HelpKeywordAttribute("My.Computer")]
        internal static global::FenvoTro.My.MyComputer Computer {
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            get {
                return m_ComputerObjectProvider.GetInstance;
            }
        }
        
        [global::System.ComponentModel.Design.HelpKeywordAttribute("My.Application")]
        internal static global::FenvoTro.My.MyApplication Application {
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            get {
                return m_AppObjectProvider.GetInstance;
            }
        }
        
        [global::System.ComponentModel.Design.HelpKeywordAttribute("My.User")]
        internal static Microsoft.VisualBasic.ApplicationServices.User User {
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            get {
                return m_UserObjectProvider.GetInstance;
            }
        }

        [global::System.ComponentModel.Design.HelpKeywordAttribute("My.WebServices")]
        internal static global::FenvoTro.My.MyProject.MyWebServices WebServices {
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            get {
                return m_MyWebServicesObjectProvider.GetInstance;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        [global::Microsoft.VisualBasic.MyGroupCollectionAttribute("System.Web.Services.Protocols.SoapHttpClientProtocol", "Create__Instance__", "Dispose__Instance__", "")]
        internal sealed class MyWebServices {
            
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
            public override bool Equals(object o) {
                // GetObjectValue returns a copy when o is a boxed value type and the same
                // reference otherwise, so this stays the base reference-equality check.
                return base.Equals(global::System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(o));
            }
            
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
            public override int GetHashCode() {
                return base.GetHashCode();
            }
            
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
            internal new System.Type GetType() {
                return typeof(global::FenvoTro.My.MyProject.MyWebServices);
            }
            
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
            public override string ToString() {
                return base.ToString();
            }
            
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            private static T Create__Instance__<T>(T instance) where T : new() {
                // This is the create method named in the class attribute: an instance that is
                // already set is returned unchanged, and only a null one is replaced with new T().
                if (instance == null) {
                    return new T();
                }
                return instance;
            }
            
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            private void Dispose__Instance__<T>(ref T instance) {
                // Clears the caller's reference to default(T); Dispose is not called on the
                // object.
                instance = default(T);
            }
            
            [global::System.Diagnostics.DebuggerHiddenAttribute()]
            [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
            public MyWebServices() {
            }
        }
        
        [global::System.Runtime.InteropServices.ComVisible(false)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        internal sealed class ThreadSafeObjectProvider<T> where T : new() {
            
            /// <summary>
            /// The field is static per closed type T and per thread, not per provider instance, so
            /// it starts as null on every new thread.
            /// </summary>
            [global::System.ThreadStatic()]
            private static T m_ThreadStaticValue;
            
            internal T GetInstance {
                [global::System.Diagnostics.DebuggerHidden()]
                get {
                    // The value is created lazily, the first time each thread reads it; later
                    // reads on that thread return the same object.
                    if ((m_ThreadStaticValue == null)) {
                        m_ThreadStaticValue = new T();
                    }
                    return m_ThreadStaticValue;
                }
            }
            
            [global::System.Diagnostics.DebuggerHidden()]
            [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
            public ThreadSafeObjectProvider() {
            }
        }
    }
}
