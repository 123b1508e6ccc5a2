namespace CaldeRel.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("CaldeRel.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static System.Drawing.Icon e_ralnetia {
            get {
                object obj = ResourceManager.GetObject("e_ralnetia", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap popup_제조경영 {
            get {
                object obj = ResourceManager.GetObject("popup_제조경영", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap popup_제조경영CS {
            get {
                object obj = ResourceManager.GetObject("popup_제조경영CS", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap popup_제조경영pro {
            get {
                object obj = ResourceManager.GetObject("popup_제조경영pro", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap popup_제조경영proCS {
            get {
                object obj = ResourceManager.GetObject("popup_제조경영proCS", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap popup_천년경영2 {
            get {
                object obj = ResourceManager.GetObject("popup_천년경영2", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap popup_천년경영3 {
            get {
                object obj = ResourceManager.GetObject("popup_천년경영3", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap popup_천년경영3CS {
            get {
                object obj = ResourceManager.GetObject("popup_천년경영3CS", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap popup_천년경영CS {
            get {
                object obj = ResourceManager.GetObject("popup_천년경영CS", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Icon taskbar_icon1 {
            get {
                object obj = ResourceManager.GetObject("taskbar_icon1", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon 제조경영 {
            get {
                object obj = ResourceManager.GetObject("제조경영", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon 제조경영cs {
            get {
                object obj = ResourceManager.GetObject("제조경영cs", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon 제조경영pro {
            get {
                object obj = ResourceManager.GetObject("제조경영pro", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon 제조경영procs {
            get {
                object obj = ResourceManager.GetObject("제조경영procs", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon 천년경영2 {
            get {
                object obj = ResourceManager.GetObject("천년경영2", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon 천년경영3 {
            get {
                object obj = ResourceManager.GetObject("천년경영3", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon 천년경영3cs {
            get {
                object obj = ResourceManager.GetObject("천년경영3cs", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon 천년경영cs {
            get {
                object obj = ResourceManager.GetObject("천년경영cs", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
    }
}
