// Stand-in for the host program's user-interface interfaces (QUAVORIX.FrontEnd.UserInterface.Interfaces): scanned-object input and keypad parameters/results.
using System;
using System.Collections.Generic;

namespace QUAVORIX.FrontEnd.UserInterface.Interfaces
{
	/// <summary>A form that takes objects (barcodes, cards) the host pushes into it.</summary>
	public interface IObjectResult
	{
		bool AcceptObject(object o);

		object ObjectResult { get; set; }
	}

	/// <summary>Type of the host's information events (scanner data and the like), named as a keypad close-event type.</summary>
	public class InfoTypesHandler
	{
	}

	/// <summary>Input of BLogic.AlphaKeypad / NumericKeypad.</summary>
	public class KeypadParameters
	{
		public KeypadParameters(string title)
		{
			Title = title;
		}

		public KeypadParameters(string title, int maxLength)
			: this(title)
		{
			MaxLength = maxLength;
		}

		public string Title { get; private set; }

		public int MaxLength { get; set; }

		/// <summary>Types of objects whose arrival closes the keypad (the object comes back as KeypadResult.ObjectValue).</summary>
		public ObjectTypeList CloseEventObjectTypes { get; } = new ObjectTypeList();
	}

	/// <summary>List of object types, as KeypadParameters.CloseEventObjectTypes.</summary>
	public class ObjectTypeList : List<Type>
	{
		public void AddType(Type t)
		{
			Add(t);
		}
	}

	/// <summary>Output of BLogic.AlphaKeypad / NumericKeypad: the typed text, or the object that closed the keypad.</summary>
	public class KeypadResult
	{
		public string StringValue { get; set; }

		public object ObjectValue { get; set; }
	}
}
