global using System.Collections;
global using System.Data;
global using System.Globalization;
global using System.Text;
global using QuaraNo.Common;
