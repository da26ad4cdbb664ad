using System;
using System.Reflection;
using DotNetAgent.Api;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using System.Linq;
using DotNetAgent.CecilInstrumentation.Common;

namespace DotNetAgent.CecilInstrumentation
{
    /// <summary>
    /// Rewrites one instance method so its body runs inside a try/finally whose finally calls
    /// StopTracker, and marks it with DotNetAgentApiAttribute so a later run skips it.
    /// </summary>
    public class AddCustomTrackerInterceptor : IMethodInterceptor
    {
        MethodDefinition method;
        Mono.Cecil.Cil.MethodBody body;

        public AddCustomTrackerInterceptor(MethodDefinition methodToBeInstrumented)
        {
            method = methodToBeInstrumented;
        }

        /// <summary>
        /// Intercepts the method and Instruments IL codes accordingly to track the methods provided.
        /// </summary>
        public bool Intercept()
        {
            bool hasbeenInstrumented = false;
            try
            {
                // Static methods are never rewritten or marked, and always report false.
                if (method.IsStatic)
                {
                    return false;
                }
                else if (!CheckAttribute())
                {
                    // CheckAttribute has already added the marker at this point, so it is in place
                    // before the body is rewritten.
                    InnerProcess();
                    hasbeenInstrumented = true;
                }
                else
                {
                    CecilController.Instance.RaiseNotify(string.Format("Method [{0}] is already Instrumented.", method.FullName));
                }
            }
            catch (Exception ex)
            {
                // Any failure is only written to the console, and the caller gets false.
                Console.WriteLine(ex.Message);
            }
            return hasbeenInstrumented;
        }

        private void InnerProcess()
        {
            // SimplifyMacros turns short-form opcodes into long forms so inserted instructions
            // cannot push a short branch out of range. InitLocals and OptimizeMacros at the end
            // zero the locals, including the added return variable, and shrink the opcodes again.
            body = method.Body;
            body.SimplifyMacros();
            ILProcessor worker = body.GetILProcessor();

            //Logic to Leave try after Ctor call
            Instruction firstInstructionInMethod = FirstInstructionSkipCtor();
            //END

            InjectCustomTracker(worker, firstInstructionInMethod);

            //logic to Fix returns statement
            Instruction ret = FixReturns();
            //END

            //Insert Stoptracker before after ret/Leave Statement
            Instruction finallyStart = Instruction.Create(OpCodes.Ldloc_0);
            // The finally body is ldloc.0, callvirt StopTracker, endfinally. Local 0 is the
            // receiver, and the block sits just before the single exit instruction that every
            // leave targets.
            worker.InsertBefore(ret, finallyStart);
            MethodInfo stopTrackerMethod = typeof(CustomTracker).GetMethod("StopTracker", Type.EmptyTypes);
            // Import makes the reflected Api.StopTracker usable as an operand in this module.
            Instruction callStopTracker = worker.Create(OpCodes.Callvirt, method.Module.Import(stopTrackerMethod));
            worker.InsertBefore(ret, callStopTracker);
            Instruction endFinally = worker.Create(OpCodes.Endfinally);
            worker.InsertAfter(callStopTracker, endFinally);
            //End

            //Instert try and Finally before entry and exit for method
            var exitHandler = new ExceptionHandler(ExceptionHandlerType.Finally);
            // The try runs from the first real instruction up to the handler. The handler ends at
            // ret (void) or at the return-value load, since Cecil's HandlerEnd is exclusive.
            exitHandler.TryStart = firstInstructionInMethod;
            exitHandler.TryEnd = finallyStart;
            exitHandler.HandlerStart = finallyStart;
            exitHandler.HandlerEnd = ret;
            body.ExceptionHandlers.Add(exitHandler);
            //End

            body.InitLocals = true;
            //Optimize the macros to make the assembly work normally as previous
            body.OptimizeMacros();
        }

        /// <summary>
        /// Just before the try, creates the tracker as new CustomTracker(GetType(), class name,
        /// method name) and stores it in a new local 0, which the finally stops. In a struct,
        /// GetType is called on a boxed copy of this.
        /// </summary>
        private void InjectCustomTracker(ILProcessor worker, Instruction tryStart)
        {
            body.Variables.Insert(0, new VariableDefinition(method.Module.Import(typeof(CustomTracker))));
            worker.InsertBefore(tryStart, worker.Create(OpCodes.Ldarg_0));
            if (method.DeclaringType.IsValueType)
            {
                // In a value type this is a managed pointer: its value is loaded and boxed for GetType.
                TypeReference self = method.DeclaringType.HasGenericParameters ? method.DeclaringType.MakeGenericInstanceType(method.DeclaringType.GenericParameters.ToArray()) : method.DeclaringType;
                worker.InsertBefore(tryStart, worker.Create(OpCodes.Ldobj, self));
                worker.InsertBefore(tryStart, worker.Create(OpCodes.Box, self));
            }
            worker.InsertBefore(tryStart, worker.Create(OpCodes.Call, method.Module.Import(typeof(object).GetMethod("GetType"))));
            worker.InsertBefore(tryStart, worker.Create(OpCodes.Ldstr, method.DeclaringType.Name));
            worker.InsertBefore(tryStart, worker.Create(OpCodes.Ldstr, method.Name));
            worker.InsertBefore(tryStart, worker.Create(OpCodes.Newobj, method.Module.Import(typeof(CustomTracker).GetConstructor(new[] { typeof(Type), typeof(string), typeof(string) }))));
            worker.InsertBefore(tryStart, worker.Create(OpCodes.Stloc_0));
        }

        /// <summary>
        /// Returns true when the marker is present, compared by full type name. Otherwise it adds
        /// the marker and returns false.
        /// </summary>
        private bool CheckAttribute()
        {
            bool hasAttribute = false;
            foreach (var ca in method.CustomAttributes)
            {
                if (ca.AttributeType.FullName == typeof(DotNetAgentApiAttribute).ToString())
                {
                    hasAttribute = true;
                    break;
                }
            }
            if (!hasAttribute)
            {
                method.CustomAttributes.Add(new CustomAttribute(method.Module.Import(typeof(DotNetAgentApiAttribute).GetConstructor(Type.EmptyTypes))));
            }
            return hasAttribute;
        }

        /// <summary>
        /// This method is to fix Ret/return statements, As we mentioned Stop Tracker place just before Ret it will lead to wrong execution.
        /// </summary>
        /// <returns>Return fixed Ret/return</returns>
        Instruction FixReturns()
        {
            // For void methods, one ret is appended and every earlier ret becomes a leave to it.
            // For example, "ret ... ret" becomes "leave X ... leave X; X: ret".
            if (method.ReturnType.MetadataType == MetadataType.Void)
            {
                var il = body.Instructions;
                // Insert the Ret instruction at the end. 
                var ret = Instruction.Create(OpCodes.Ret);
                il.Add(ret);

                // Switch the Rets with Leaves save the last one.
                for (int i = 0; i < il.Count - 1; i++)
                {
                    // The loop stops before the appended ret, which stays the only ret.
                    // Changed in place, so branches that target this ret now reach the leave.
                    if (il[i].OpCode == OpCodes.Ret)
                    {
                        il[i].OpCode = OpCodes.Leave;
                        il[i].Operand = ret;
                    }
                }

                return ret;
            }
            else
            {
                // A leave empties the evaluation stack, so each return value is first stored in a
                // new local. The appended "ldloc returnVariable; ret" reads it back after the
                // finally has run.
                var il = body.Instructions;
                // Save the end for a replace later and store the result in a variable. 
                var returnVariable = new VariableDefinition("returnVariable", method.ReturnType);
                body.Variables.Add(returnVariable);
                var endLoad = Instruction.Create(OpCodes.Ldloc, returnVariable);
                il.Add(endLoad);
                il.Add(Instruction.Create(OpCodes.Ret));

                // Switch the Rets with Leaves.
                for (int i = 0; i < il.Count - 2; i++)
                {
                    // The bound skips the appended ldloc and ret. It is re-read every pass because
                    // each insert grows the list.
                    // The ret itself becomes the stloc, so branches that target it store the value too.
                    if (il[i].OpCode == OpCodes.Ret)
                    {
                        il[i].OpCode = OpCodes.Stloc;
                        il[i].Operand = returnVariable;
                        il.Insert(i + 1, Instruction.Create(OpCodes.Leave, endLoad));
                        // Steps over the inserted leave so the loop continues after it.
                        i++;
                    }
                }

                // Fix the tracker to run in the return section. 
                return endLoad;
            }
        }

        /// <summary>
        /// For instance constructors, everything up to the base-constructor call stays outside the try.
        /// Otherwise the try starts at the first instruction.
        /// </summary>
        Instruction FirstInstructionSkipCtor()
        {
            // For instance constructors, skip field initializers, ldarg_0 and the base constructor call.
            return method.IsConstructor && !method.IsStatic ? method.Body.Instructions.SkipWhile(ins => !(ins.OpCode == OpCodes.Call && ((MethodReference)ins.Operand).Name == ".ctor")).Skip(1).First() : method.Body.Instructions.First();
        }

        /// <summary>
        /// Removes only the first attribute whose short type name matches. If none matches, nothing
        /// changes.
        /// </summary>
        public void Remove()
        {
            int index = -1;
            int customAttrCount = method.CustomAttributes.Count;
            for (int i = 0; i < customAttrCount; i++)
            {
                if (method.CustomAttributes[i].AttributeType.Name == "DotNetAgentApiAttribute")
                {
                    index = i;
                    break;
                }

            }
            if (index >= 0)
            {
                method.CustomAttributes.RemoveAt(index);
            }
        }
    }
}
