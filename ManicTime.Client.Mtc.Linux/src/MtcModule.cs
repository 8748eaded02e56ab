/*
 * Registers every exported, concrete ICommand class in this assembly plus one shared
 * CommandFactory that resolves those types from the container.
 */
using System;
using System.Linq;
using System.Reflection;
using Autofac;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Client.Mtc.Linux.Commands;

namespace ManicTime.Client.Mtc.Linux
{
    public class MtcModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            var commandTypes = FindCommandTypes(Assembly.GetExecutingAssembly());
            commandTypes.Each(t => builder.RegisterType(t));
            // Passing context.Resolve lets each created command receive its constructor
            // dependencies, such as the factory itself for HelpCommand, from the container.
            builder.Register(c => { var context = c.Resolve<IComponentContext>(); return new CommandFactory(commandTypes, context.Resolve); }).SingleInstance();
        }

        Type[] FindCommandTypes(Assembly assembly)
        {
            return
                assembly.GetExportedTypes()
                    .Where(t => t.IsClass && !t.IsAbstract && t.ImplementsInterface<ICommand>()).ToArray();
        }
    }
}
