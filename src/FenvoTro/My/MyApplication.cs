namespace FenvoTro.My {
    
    /// <summary>
    /// The My.Application class that Visual Basic generates for a class library.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("MyTemplate", "11.0.0.0")]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal partial class MyApplication : global::Microsoft.VisualBasic.ApplicationServices.ApplicationBase {
    }
    
    /// <summary>
    /// The My.Computer class that Visual Basic generates for a class library.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("MyTemplate", "11.0.0.0")]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal partial class MyComputer : global::Microsoft.VisualBasic.Devices.Computer {
        
        [global::System.Diagnostics.DebuggerHiddenAttribute()]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public MyComputer() : 
                base() {
        }
    }
}
