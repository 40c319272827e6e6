// Stands in for Netcode for GameObjects' IL post-processor, which Unity runs on the scripts' assembly after it compiles:
// each [Rpc] method gets a start that hands the call to NetworkBehaviour.__SendRpc (the stand-in in stubs/Netcode) with its
// arguments, and returns unless that says the call is being delivered here, so the body runs on the peers the call targets.
// NetcodeWeaver <assembly> [reference directories...]
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

static class Program
{
    const string RpcAttribute = "Unity.Netcode.RpcAttribute", SendRpc = "__SendRpc";

    static int Main(string[] args)
    {
        string path = args[0];
        var resolver = new DefaultAssemblyResolver();
        foreach (string directory in args.Skip(1)) resolver.AddSearchDirectory(directory);
        resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        bool symbols = File.Exists(Path.ChangeExtension(path, ".pdb"));
        using var assembly = AssemblyDefinition.ReadAssembly(path, new ReaderParameters { AssemblyResolver = resolver, ReadSymbols = symbols, InMemory = true });
        ModuleDefinition module = assembly.MainModule;
        int woven = 0;
        // Netcode's post-processor reports an error for an RPC method whose name does not end in
        // Rpc, rejects argument types it cannot serialize and identifies each RPC by a hash. This
        // stub checks neither name nor argument types, boxes the arguments into an object array
        // and names the method by a string.
        foreach (TypeDefinition type in module.GetTypes())
            foreach (MethodDefinition method in type.Methods.Where(m => m.HasBody && m.CustomAttributes.Any(a => a.AttributeType.FullName == RpcAttribute)))
            {
                MethodDefinition send = NetworkBehaviour(type)?.Methods.FirstOrDefault(m => m.Name == SendRpc);
                if (send == null)
                {
                    Console.Error.WriteLine($"{path}: error NCW001: [Rpc] method {type.FullName}.{method.Name} is not on a NetworkBehaviour");
                    return 1;
                }
                if (method.Body.Instructions.Any(i => i.Operand is MethodReference called && called.Name == SendRpc)) continue;
                Weave(method, module.ImportReference(send));
                woven++;
            }
        assembly.Write(path, new WriterParameters { WriteSymbols = symbols });
        Console.WriteLine($"NetcodeWeaver: {woven} [Rpc] method(s) woven in {Path.GetFileName(path)}");
        return 0;
    }

    static TypeDefinition NetworkBehaviour(TypeDefinition type)
    {
        for (TypeReference t = type.BaseType; t != null; t = t.Resolve()?.BaseType)
            if (t.FullName == "Unity.Netcode.NetworkBehaviour") return t.Resolve();
        return null;
    }

    // if (!NetworkBehaviour.__SendRpc(this, "Type::Method", new object[] { args... })) goto body; return; body: ...
    static void Weave(MethodDefinition method, MethodReference send)
    {
        MethodBody body = method.Body;
        body.SimplifyMacros();
        ILProcessor il = body.GetILProcessor();
        Instruction first = body.Instructions[0];
        var prologue = new System.Collections.Generic.List<Instruction>
        {
            il.Create(OpCodes.Ldarg_0),
            il.Create(OpCodes.Ldstr, method.DeclaringType.FullName.Replace('/', '+') + "::" + method.Name),
            il.Create(OpCodes.Ldc_I4, method.Parameters.Count),
            il.Create(OpCodes.Newarr, method.Module.TypeSystem.Object),
        };
        foreach (ParameterDefinition parameter in method.Parameters)
        {
            prologue.Add(il.Create(OpCodes.Dup));
            prologue.Add(il.Create(OpCodes.Ldc_I4, parameter.Index));
            prologue.Add(il.Create(OpCodes.Ldarg, parameter));
            if (parameter.ParameterType.IsValueType || parameter.ParameterType.IsGenericParameter) prologue.Add(il.Create(OpCodes.Box, parameter.ParameterType));
            prologue.Add(il.Create(OpCodes.Stelem_Ref));
        }
        prologue.Add(il.Create(OpCodes.Call, send));
        prologue.Add(il.Create(OpCodes.Brfalse, first));
        prologue.Add(il.Create(OpCodes.Ret));
        foreach (Instruction instruction in prologue) il.InsertBefore(first, instruction);
        body.OptimizeMacros();
    }
}
