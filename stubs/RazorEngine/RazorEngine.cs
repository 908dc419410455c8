// Stands in for the RazorEngine library (not served): templates are parsed by Mono's System.Web.Razor
// and compiled by CodeDom (Mono's mcs) against the assemblies loaded in the process.
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Razor;
using Microsoft.CSharp;

namespace RazorEngine.Configuration
{
	public class TemplateServiceConfiguration
	{
		public Templating.ITemplateManager TemplateManager { get; set; }
	}
}

namespace RazorEngine.Templating
{
	public interface ITemplateManager
	{
		string Resolve(string name);
	}

	public class DelegateTemplateManager : ITemplateManager
	{
		private Func<string, string> _resolve;

		public DelegateTemplateManager(Func<string, string> resolve)
		{
			_resolve = resolve;
		}

		public string Resolve(string name)
		{
			return _resolve(name);
		}
	}

	public interface IRazorEngineService
	{
		/// <summary>
		/// Parses and compiles the named template with Model of the given type; replaces an earlier compile.
		/// </summary>
		void Compile(string name, Type modelType);
		/// <summary>
		/// Runs a compiled template on the model, then its Layout (if set) with the same model.
		/// </summary>
		string Run(string name, Type modelType, object model);
	}

	public static class RazorEngineService
	{
		public static IRazorEngineService Create(Configuration.TemplateServiceConfiguration config)
		{
			return new Service(config);
		}

		private class Service : IRazorEngineService
		{
			private Configuration.TemplateServiceConfiguration _config;
			private ConcurrentDictionary<string, Type> _templates = new ConcurrentDictionary<string, Type>();

			public Service(Configuration.TemplateServiceConfiguration config)
			{
				_config = config;
			}

			public void Compile(string name, Type modelType)
			{
				var host = new RazorEngineHost(new CSharpRazorCodeLanguage())
				{
					DefaultNamespace = "RazorEngine.Compiled",
					DefaultClassName = "Template",
					DefaultBaseClass = "RazorEngine.Templating.TemplateBase<" + modelType.FullName.Replace('+', '.') + ">",
				};
				foreach (var ns in new[] { "System", "System.Linq", "System.Collections.Generic", modelType.Namespace })
				{
					host.NamespaceImports.Add(ns);
				}
				GeneratorResults code;
				using (var reader = new StringReader(_config.TemplateManager.Resolve(name)))
				{
					code = new RazorTemplateEngine(host).GenerateCode(reader);
				}
				if (!code.Success)
				{
					throw new InvalidOperationException(name + ": " + string.Join("; ", code.ParserErrors.Select(e => e.Location + " " + e.Message)));
				}
				var parameters = new CompilerParameters { GenerateInMemory = true };
				parameters.ReferencedAssemblies.AddRange(AppDomain.CurrentDomain.GetAssemblies()
					.Where(a => !a.IsDynamic && a.Location.Length != 0 && !a.Location.EndsWith("mscorlib.dll"))
					.Select(a => a.Location).Distinct().ToArray());
				CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromDom(parameters, code.GeneratedCode);
				if (results.Errors.HasErrors)
				{
					throw new InvalidOperationException(name + ": " + string.Join("; ", results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning)));
				}
				_templates[name] = results.CompiledAssembly.GetType("RazorEngine.Compiled.Template");
			}

			public string Run(string name, Type modelType, object model)
			{
				ITemplate template = Create(name);
				string output = template.Render(model, null);
				return template.Layout == null ? output : Create(template.Layout).Render(model, output);
			}

			private ITemplate Create(string name)
			{
				Type type;
				if (!_templates.TryGetValue(name, out type))
				{
					throw new InvalidOperationException("template " + name + " is not compiled");
				}
				return (ITemplate)Activator.CreateInstance(type);
			}
		}
	}

	public interface ITemplate
	{
		string Layout { get; }
		string Render(object model, string body);
	}

	/// <summary>
	/// Text that Write passes on without HTML encoding (from Raw and RenderBody).
	/// </summary>
	public class RawString
	{
		private string _value;

		public RawString(string value)
		{
			_value = value;
		}

		public override string ToString()
		{
			return _value;
		}
	}

	/// <summary>
	/// One part of an attribute value as the Razor 2 parser emits it (prefix, value, literal flag).
	/// </summary>
	public class AttributeValue
	{
		public string Prefix;
		public object Value;
		public bool Literal;

		public static implicit operator AttributeValue(Tuple<Tuple<string, int>, Tuple<object, int>, bool> value)
		{
			return new AttributeValue { Prefix = value.Item1.Item1, Value = value.Item2.Item1, Literal = value.Item3 };
		}

		public static implicit operator AttributeValue(Tuple<Tuple<string, int>, Tuple<string, int>, bool> value)
		{
			return new AttributeValue { Prefix = value.Item1.Item1, Value = value.Item2.Item1, Literal = value.Item3 };
		}
	}

	/// <summary>
	/// Base class of the compiled templates.
	/// </summary>
	public abstract class TemplateBase<T> : ITemplate
	{
		private StringBuilder _output = new StringBuilder();
		private string _body;

		public T Model { get; set; }
		public string Layout { get; set; }

		public abstract void Execute();

		public string Render(object model, string body)
		{
			Model = (T)model;
			_body = body;
			Execute();
			return _output.ToString();
		}

		public RawString RenderBody()
		{
			return new RawString(_body);
		}

		public RawString Raw(string value)
		{
			return new RawString(value);
		}

		public void WriteLiteral(string value)
		{
			_output.Append(value);
		}

		public void Write(object value)
		{
			if (value != null)
			{
				_output.Append(value is RawString ? value.ToString() : System.Security.SecurityElement.Escape(value.ToString()));
			}
		}

		/// <summary>
		/// A lone value of null or false drops the attribute, true writes the attribute's name as its value.
		/// </summary>
		public void WriteAttribute(string name, Tuple<string, int> prefix, Tuple<string, int> suffix, params AttributeValue[] values)
		{
			if (values.Length == 1 && !values[0].Literal && (values[0].Value == null || values[0].Value is bool))
			{
				if (values[0].Value == null || !(bool)values[0].Value)
				{
					return;
				}
				values[0] = new AttributeValue { Prefix = values[0].Prefix, Value = name, Literal = true };
			}
			WriteLiteral(prefix.Item1);
			foreach (AttributeValue value in values)
			{
				WriteLiteral(value.Prefix);
				if (value.Literal)
				{
					WriteLiteral((string)value.Value);
				}
				else
				{
					Write(value.Value);
				}
			}
			WriteLiteral(suffix.Item1);
		}
	}
}
