global using Microsoft.Extensions.Logging;
global using System.Collections;
global using System.Collections.Generic;
global using System.Data;
global using QuaraNo.Common;
global using System.Linq;
global using System.Globalization;
global using System.Text.RegularExpressions;
