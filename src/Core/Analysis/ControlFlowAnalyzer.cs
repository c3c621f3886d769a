using System;

using System.Collections.Generic;

using System.Linq;

namespace Quarivio.Core.Analysis
{
    /// <summary>
    /// Construye el grafo de flujo de control (Control Flow Graph - CFG) de codigo
    /// x86/x64 desensamblado. Permite detectar patrones de CFG flattening (aplanado
    /// artificial del grafo de control), opaque predicates (condiciones que siempre
    /// evaluan igual) y loops artificiales usados por ConfuserEx, Control Flow
    /// Enforcer y similares.
    /// 
    /// El CFG descompone el codigo en:
    /// - Bloques basicos: secuencias rectangulares de instrucciones sin saltos internos
    /// - Aristas: conectan bloques mediante saltos condicionales/incondicionales/fall-through
    /// 
    /// Metricas computadas:
    /// - Cyclomatic Complexity (McCabe): E - N + 2P donde E=aristas, N=nodos, P=componentes conectados
    /// - Node Count / Edge Count: tamano del CFG
    /// - Density: E/(V*(V-1)) donde V=cantidad de vertices
    /// - Back-edges: aristas que forman ciclos (indican loops)
    /// </summary>
    public class ControlFlowAnalyzer
    {
        // Opcodes x86 de saltos incondicionales conocidos
        private static readonly HashSet<byte> UnconditionalJumpOpcodes = new HashSet<byte>
        {
            0xE9, // JMP rel32
            0xEB, // JMP rel8
            0xEA, // JMP ptr16:32
        };

        private static readonly HashSet<byte> ConditionalJumpOpcodes = new HashSet<byte>
        {
            0x70, 0x71, 0x72, 0x73, 0x74, 0x75, 0x76, 0x77, // Jcc rel8 (JO,JNO,JB,JAE,JE,JNE,JBE,JA)
            0x78, 0x79, 0x7A, 0x7B, 0x7C, 0x7D, 0x7E, 0x7F, // Jcc rel8 (JS,JNS,JP,JNP,JL,JGE,JLE,JG)
            0xE0, 0xE1, 0xE2, 0xE3, // LOOPNE,LOOPE,LOOP,JCXZ/JECXZ
        };

        private static readonly HashSet<byte> ReturnOpcodes = new HashSet<byte>
        {
            0xC3, // RET
            0xC2, // RET imm16
            0xCB, // RETF
            0xCA, // RETF imm16
        };

        private static readonly HashSet<byte> CallOpcodes = new HashSet<byte>
        {
            0xE8, // CALL rel32
            0x9A, // CALL ptr16:32
        };

        private static readonly byte[] TwoByteConditionalJumps = new byte[]
        {
            0x80, 0x81, 0x82, 0x83, 0x84, 0x85, 0x86, 0x87, // JO..JA (near)
            0x88, 0x89, 0x8A, 0x8B, 0x8C, 0x8D, 0x8E, 0x8F, // JS..JG (near)
        };

        /// <summary>
        /// Construye el CFG completo para un bloque de codigo desensamblado.
        /// </summary>
        public ControlFlowGraph Analyze(byte[] codeSection, uint baseAddress)
        {
            var cfg = new ControlFlowGraph();
            if (codeSection == null || codeSection.Length == 0) return cfg;

            // Paso 1: Encontrar las direcciones de inicio de bloques basicos
            var leaders = FindBasicBlockLeaders(codeSection, baseAddress);

            // Paso 2: Crear los bloques basicos a partir de los lideres
            cfg.Blocks = BuildBasicBlocks(codeSection, baseAddress, leaders);

            // Paso 3: Establecer las aristas (sucesores) entre bloques
            BuildEdges(cfg, codeSection, baseAddress);

            // Paso 4: Computar metricas del CFG
            ComputeMetrics(cfg);

            // Paso 5: Detectar loops (back-edges)
            DetectLoops(cfg);

            // Paso 6: Detectar bloques unreachable
            MarkReachability(cfg);

            return cfg;
        }

        /// <summary>
        /// Encuentra las direcciones de inicio de todos los bloques basicos.
        /// Un bloque basico comienza en:
        /// - La direccion inicial del metodo
        /// - Cada destino de un salto (incondicional o condicional)
        /// - La instruccion siguiente a un JCC, JMP, RET o CALL
        /// </summary>
        private SortedSet<uint> FindBasicBlockLeaders(byte[] code, uint baseAddress)
        {
            var leaders = new SortedSet<uint>();
            leaders.Add(baseAddress); // El primer byte es siempre un lider

            int offset = 0;
            while (offset < code.Length)
            {
                byte opcode = code[offset];
                int instrLen = DecodeInstructionLength(code, offset);

                // DecodeInstructionLength never returns less than 1 when offset is in range, so
                // this step over one byte is only a guard against stalling the loop.
                if (instrLen <= 0) { offset++; continue; }

                // nextAddr is the fall-through address. It is only added as a leader while it is
                // still inside the buffer, so no leader ever points past the end.
                uint nextAddr = baseAddress + (uint)offset + (uint)instrLen;

                // Si es un salto incondicional
                if (UnconditionalJumpOpcodes.Contains(opcode))
                {
                    uint target = ResolveJumpTarget(code, offset, baseAddress);
                    // Jump targets outside this buffer, such as calls into other code, are not
                    // leaders. A block cannot start there because its bytes are not present.
                    if (target >= baseAddress && target < baseAddress + code.Length)
                        leaders.Add(target);
                    // Lo que sigue al salto es tambien un lider
                    if (nextAddr < baseAddress + code.Length)
                        leaders.Add(nextAddr);
                }
                // Si es un salto condicional
                else if (ConditionalJumpOpcodes.Contains(opcode))
                {
                    uint target = ResolveJumpTarget(code, offset, baseAddress);
                    if (target >= baseAddress && target < baseAddress + code.Length)
                        leaders.Add(target);
                    if (nextAddr < baseAddress + code.Length)
                        leaders.Add(nextAddr);
                }
                // Si es un salto condicional de 2 bytes (0x0F + jcc)
                else if (opcode == 0x0F && offset + 1 < code.Length)
                {
                    byte secondByte = code[offset + 1];
                    if (Array.IndexOf(TwoByteConditionalJumps, secondByte) >= 0)
                    {
                        // This branch identifies the opcode as 0F 8x, but nextAddr still comes
                        // from the decoded length, which is 6 for 0F 80-8F.
                        uint target = ResolveTwoByteJumpTarget(code, offset, baseAddress);
                        if (target >= baseAddress && target < baseAddress + code.Length)
                            leaders.Add(target);
                        if (nextAddr < baseAddress + code.Length)
                            leaders.Add(nextAddr);
                    }
                }
                // Si es RET, lo que sigue es un nuevo bloque
                else if (ReturnOpcodes.Contains(opcode))
                {
                    if (nextAddr < baseAddress + code.Length)
                        leaders.Add(nextAddr);
                }
                // Si es CALL, lo que sigue tambien es un nuevo bloque
                else if (CallOpcodes.Contains(opcode))
                {
                    if (nextAddr < baseAddress + code.Length)
                        leaders.Add(nextAddr);
                }

                // Decoding advances linearly by decoded length and never follows jumps. Bytes that
                // a jump skips over are still decoded in sequence, so leaders can fall in the
                // middle of real instructions.
                offset += instrLen;
            }

            return leaders;
        }

        /// <summary>
        /// Construye los bloques basicos a partir de las direcciones lider.
        /// Cada bloque abarca desde su lider hasta el inicio del siguiente lider.
        /// </summary>
        private List<ControlFlowBlock> BuildBasicBlocks(byte[] code, uint baseAddress, SortedSet<uint> leaders)
        {
            var blocks = new List<ControlFlowBlock>();
            // SortedSet iterates in ascending order, so each block ends exactly where the next
            // leader starts. Together the blocks cover the buffer from its first leader with no
            // gaps or overlap.
            var leaderList = leaders.ToList();

            for (int i = 0; i < leaderList.Count; i++)
            {
                uint blockStart = leaderList[i];
                // The last block extends to the end of the buffer.
                uint blockEnd = (i + 1 < leaderList.Count) ? leaderList[i + 1] : (baseAddress + (uint)code.Length);

                if (blockStart < baseAddress || blockStart >= baseAddress + code.Length)
                    continue;

                int localStart = (int)(blockStart - baseAddress);
                int localEnd = (int)(blockEnd - baseAddress);
                localEnd = Math.Min(localEnd, code.Length);

                // Empty ranges are skipped. Every leader inside the buffer is distinct and
                // ascending, so this only matters as a guard.
                if (localStart >= localEnd) continue;

                int blockLen = localEnd - localStart;
                byte[] blockCode = new byte[blockLen];
                // Each block owns its own copy of its bytes. Offsets inside Instructions are
                // relative to StartAddress, not to the buffer.
                Array.Copy(code, localStart, blockCode, 0, blockLen);

                int instrCount = CountInstructions(blockCode);

                var block = new ControlFlowBlock
                {
                    StartAddress = blockStart,
                    EndAddress = blockEnd,
                    Instructions = blockCode,
                    IsEntry = (blockStart == baseAddress),
                    InstructionCount = instrCount,
                };

                blocks.Add(block);
            }

            return blocks;
        }

        /// <summary>
        /// Establece las aristas (sucesores y predecesores) entre los bloques basicos.
        /// </summary>
        private void BuildEdges(ControlFlowGraph cfg, byte[] code, uint baseAddress)
        {
            // The map is keyed by block start. Successors are stored as addresses, and an edge is
            // only created when its address is exactly a block start.
            var blockMap = new Dictionary<uint, ControlFlowBlock>();
            foreach (var b in cfg.Blocks)
                blockMap[b.StartAddress] = b;

            foreach (var block in cfg.Blocks)
            {
                if (block.Instructions == null || block.Instructions.Length == 0) continue;

                // Obtener la ultima instruccion del bloque
                int lastInstrOffset = FindLastInstructionOffset(block.Instructions);
                // FindLastInstructionOffset returns 0 or more, so this clamp only guards against a
                // future negative value.
                if (lastInstrOffset < 0) lastInstrOffset = 0;

                // The block-local offset is converted back to a buffer offset because the jump
                // helpers resolve targets against the whole buffer and baseAddress.
                int globalOffset = (int)(block.StartAddress - baseAddress) + lastInstrOffset;
                if (globalOffset < 0 || globalOffset >= code.Length) continue;

                byte opcode = code[globalOffset];

                // A RET block gets no successors, so it is a sink in the graph. OutDegree 0 lowers
                // E in the metrics.
                if (ReturnOpcodes.Contains(opcode))
                {
                    // RET = bloque de salida del metodo
                    block.IsExit = true;
                    continue;
                }

                if (UnconditionalJumpOpcodes.Contains(opcode))
                {
                    // Salto incondicional: 1 sucesor (el destino)
                    uint target = ResolveJumpTarget(code, globalOffset, baseAddress);
                    if (blockMap.ContainsKey(target))
                    {
                        block.Successors.Add(target);
                        blockMap[target].Predecessors.Add(block.StartAddress);
                    }
                    // An unconditional jump never falls through. If its target is not a block
                    // start, the block ends up with no successors.
                    continue;
                }

                if (ConditionalJumpOpcodes.Contains(opcode))
                {
                    // Salto condicional: 2 sucesores (destino + fall-through)
                    uint target = ResolveJumpTarget(code, globalOffset, baseAddress);
                    if (blockMap.ContainsKey(target))
                    {
                        block.Successors.Add(target);
                        blockMap[target].Predecessors.Add(block.StartAddress);
                    }
                    // The fall-through of a conditional jump is the next block's start, because
                    // EndAddress equals the following leader.
                    uint fallThrough = block.EndAddress;
                    if (blockMap.ContainsKey(fallThrough))
                    {
                        // When the jump targets the very next instruction, Successors gets the
                        // same address twice. Both entries count toward OutDegree and E.
                        block.Successors.Add(fallThrough);
                        blockMap[fallThrough].Predecessors.Add(block.StartAddress);
                    }
                    continue;
                }

                if (opcode == 0x0F && globalOffset + 1 < code.Length)
                {
                    byte secondByte = code[globalOffset + 1];
                    if (Array.IndexOf(TwoByteConditionalJumps, secondByte) >= 0)
                    {
                        uint target = ResolveTwoByteJumpTarget(code, globalOffset, baseAddress);
                        if (blockMap.ContainsKey(target))
                        {
                            block.Successors.Add(target);
                            blockMap[target].Predecessors.Add(block.StartAddress);
                        }
                        uint fallThrough = block.EndAddress;
                        if (blockMap.ContainsKey(fallThrough))
                        {
                            block.Successors.Add(fallThrough);
                            blockMap[fallThrough].Predecessors.Add(block.StartAddress);
                        }
                        continue;
                    }
                }

                // Fall-through al siguiente bloque
                uint fallThroughDefault = block.EndAddress;
                if (blockMap.ContainsKey(fallThroughDefault))
                {
                    block.Successors.Add(fallThroughDefault);
                    blockMap[fallThroughDefault].Predecessors.Add(block.StartAddress);
                }
            }
        }

        /// <summary>
        /// Computa las metricas del CFG: complejidad ciclomatica, densidad, grado promedio.
        /// </summary>
        private void ComputeMetrics(ControlFlowGraph cfg)
        {
            int V = cfg.Blocks.Count; // Nodos (vertices)
            int E = 0;

            foreach (var block in cfg.Blocks)
            {
                // E is the sum of successor entries, so a duplicated successor counts twice.
                E += block.OutDegree; // Cada salida es una arista
            }
            cfg.EdgeCount = E;

            // Complejidad ciclomatica de McCabe: E - N + 2P (P=1 para una sola componente)
            cfg.CyclomaticComplexity = E - V + 2;
            // The result is clamped to at least 1, so a graph of only RET blocks, where E = 0 and
            // V = 3 would give -1, reports 1.
            if (cfg.CyclomaticComplexity < 1) cfg.CyclomaticComplexity = 1;

            // Densidad del grafo
            int maxEdges = V * (V - 1); // Maximo posible en un grafo dirigido sin self-loops
            // A single block gives maxEdges 0, so density is 0 instead of a division by zero. With
            // V = 4 and E = 6, density is 6 / 12 = 0.5.
            cfg.Density = maxEdges > 0 ? (double)E / maxEdges : 0;

            // Grado promedio
            if (V > 0)
            {
                double totalDegree = 0;
                foreach (var block in cfg.Blocks)
                    totalDegree += block.InDegree + block.OutDegree;
                cfg.AverageDegree = totalDegree / V;
            }
        }

        /// <summary>
        /// Detecta loops (back-edges) usando DFS. Una back-edge es una arista que
        /// apunta a un bloque ya visitado en el mismo camino (forma un ciclo).
        /// </summary>
        private void DetectLoops(ControlFlowGraph cfg)
        {
            if (cfg.Blocks.Count == 0) { cfg.LoopCount = 0; return; }

            var blockMap = new Dictionary<uint, ControlFlowBlock>();
            foreach (var b in cfg.Blocks)
                blockMap[b.StartAddress] = b;

            var visited = new HashSet<uint>();
            var inStack = new HashSet<uint>();
            int backEdges = 0;

            // The DFS restarts from every unvisited block in address order, so back-edges inside
            // unreachable parts are counted too. Which edges count as back-edges depends on this
            // visiting order.
            foreach (var block in cfg.Blocks)
            {
                if (!visited.Contains(block.StartAddress))
                {
                    DfsCountBackEdges(block.StartAddress, blockMap, visited, inStack, ref backEdges);
                }
            }

            cfg.LoopCount = backEdges;
        }

        private void DfsCountBackEdges(uint addr, Dictionary<uint, ControlFlowBlock> blockMap,
            HashSet<uint> visited, HashSet<uint> inStack, ref int backEdges)
        {
            visited.Add(addr);
            inStack.Add(addr);

            if (blockMap.ContainsKey(addr))
            {
                foreach (var succ in blockMap[addr].Successors)
                {
                    // An edge to a block still on the current DFS path closes a cycle. A self-loop
                    // counts as one.
                    if (inStack.Contains(succ))
                    {
                        backEdges++;
                    }
                    else if (!visited.Contains(succ))
                    {
                        // Recursion depth grows with the longest path in the graph, so a very long
                        // chain of blocks can exhaust the stack.
                        DfsCountBackEdges(succ, blockMap, visited, inStack, ref backEdges);
                    }
                }
            }

            // Taking the block off the path on return keeps cross edges to finished blocks from
            // being counted as loops.
            inStack.Remove(addr);
        }

        /// <summary>
        /// Marca los bloques que no son alcanzables desde el bloque de entrada
        /// mediante BFS. Los bloques unreachable pueden indicar dead-code o
        /// patron de flattening que conecta caminos innecesarios.
        /// </summary>
        private void MarkReachability(ControlFlowGraph cfg)
        {
            if (cfg.Blocks.Count == 0) return;

            var blockMap = new Dictionary<uint, ControlFlowBlock>();
            foreach (var b in cfg.Blocks)
            {
                // Reachability is reset first, so running this again on the same graph gives a
                // fresh result.
                b.IsReachable = false;
                blockMap[b.StartAddress] = b;
            }

            // The entry block is the one at baseAddress. The first block in the list is the
            // fallback.
            var entryBlock = cfg.Blocks.FirstOrDefault(b => b.IsEntry) ?? cfg.Blocks[0];
            var queue = new Queue<uint>();
            queue.Enqueue(entryBlock.StartAddress);
            entryBlock.IsReachable = true;

            while (queue.Count > 0)
            {
                uint current = queue.Dequeue();
                if (blockMap.ContainsKey(current))
                {
                    foreach (var succ in blockMap[current].Successors)
                    {
                        // Marking a block before enqueueing it means each block enters the queue
                        // at most once.
                        if (blockMap.ContainsKey(succ) && !blockMap[succ].IsReachable)
                        {
                            blockMap[succ].IsReachable = true;
                            queue.Enqueue(succ);
                        }
                    }
                }
            }

            cfg.UnreachableBlockCount = cfg.Blocks.Count(b => !b.IsReachable);
        }

        /// <summary>
        /// Detecta un opaque predicate en la posicion indicada: una instruccion que
        /// deja un valor conocido (por ejemplo un registro a cero) seguida de cerca
        /// por un salto condicional cuyo resultado es siempre el mismo.
        /// </summary>
        public bool DetectOpaquePredicate(byte[] code, int offset)
        {
            // At least 7 bytes from offset are required, so a pattern near the end of the buffer
            // is never reported.
            if (code == null || offset < 0 || offset + 6 >= code.Length) return false;

            // Patron clasico de opaque predicate:
            // XOR reg, reg (x ^ x = 0) seguido de JZ/JE
            // o PUSH 0 / POP reg / TEST reg, reg / Jcc

            // xor eax, eax ; jz label (always true)
            if (code[offset] == 0x33 && offset + 1 < code.Length)
            {
                byte modrm = code[offset + 1];
                // For 33 /r, bits 3-5 are reg and bits 0-2 are rm. Equal fields mean the same
                // register on both sides when mod is 3; mod is not checked here.
                int reg1 = (modrm >> 3) & 7;
                int reg2 = modrm & 7;
                if (reg1 == reg2)
                {
                    // Verificar que le siga un salto condicional
                    for (int i = offset + 2; i < Math.Min(offset + 10, code.Length); i++)
                    {
                        if (ConditionalJumpOpcodes.Contains(code[i]))
                        {
                            // JZ/JE = 0x74, JNZ/JNE = 0x75
                            if (code[i] == 0x74 || code[i] == 0x75) return true;
                        }
                    }
                }
            }

            // push 0 ; pop reg ; test reg, reg ; jz
            if (code[offset] == 0x6A && offset + 2 < code.Length && code[offset + 1] == 0x00)
            {
                // After PUSH 0, TEST 0x85 is searched for within the next 6 bytes. The POP is not
                // checked.
                for (int i = offset + 2; i < Math.Min(offset + 8, code.Length); i++)
                {
                    if (code[i] == 0x85 && i + 1 < code.Length)
                    {
                        // The Jcc search starts past the TEST ModRM byte.
                        for (int j = i + 2; j < Math.Min(i + 8, code.Length); j++)
                        {
                            if (ConditionalJumpOpcodes.Contains(code[j])) return true;
                        }
                    }
                }
            }

            // xor reg, reg (forma 0x31) seguido de un salto condicional
            if (code[offset] == 0x31 && offset + 1 < code.Length)
            {
                byte modrm = code[offset + 1];
                int reg1 = (modrm >> 3) & 7;
                int reg2 = modrm & 7;
                if (reg1 == reg2)
                {
                    for (int i = offset + 2; i < Math.Min(offset + 10, code.Length); i++)
                    {
                        if (ConditionalJumpOpcodes.Contains(code[i]))
                        {
                            // For form 0x31, any Jcc in the window matches, not only JE/JNE.
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Detecta patrones de "dispatcher loop" - un bloque basico que actua como
        /// nodo despachador central, con muchos sucesores y multiples back-edges.
        /// Indica CFG flattening.
        /// </summary>
        public bool DetectDispatcherLoop(ControlFlowGraph cfg)
        {
            // Un dispatcher tipico tiene varios predecesores y muchos sucesores,
            // ademas de recibir aristas de vuelta desde varios de sus sucesores.
            foreach (var block in cfg.Blocks)
            {
                // Thresholds: at least 4 outgoing edges and 3 incoming ones. The decoded
                // terminators produce at most 2 successors, so only graphs built or edited
                // elsewhere can reach 4.
                if (block.OutDegree >= 4 && block.InDegree >= 3)
                {
                    // Contar back-edges: sucesores que llegan de vuelta al dispatcher
                    int selfLoops = 0;
                    foreach (var succ in block.Successors)
                    {
                        // This is a linear lookup for each successor, so the check is quadratic in
                        // the block count.
                        var succBlock = cfg.Blocks.FirstOrDefault(b => b.StartAddress == succ);
                        // Only direct two-step cycles, dispatcher to successor and back, are
                        // counted. Longer return paths are not.
                        if (succBlock != null && succBlock.Successors.Contains(block.StartAddress))
                        {
                            selfLoops++;
                        }
                    }
                    if (selfLoops >= 2)
                    {
                        return true; // Parece un dispatcher loop
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Determina si el CFG parece aplanado a partir de la proporcion de bloques
        /// con 3+ sucesores y de la complejidad ciclomatica.
        /// </summary>
        public bool DetectFlatCFG(ControlFlowGraph cfg)
        {
            // Graphs of fewer than 10 blocks always return false.
            if (cfg.Blocks.Count < 10) return false; // Bloques pequeños no son significativos

            // Contar bloques con muchos sucesores
            int highOutDegree = 0;
            foreach (var b in cfg.Blocks)
            {
                if (b.OutDegree >= 3)
                    highOutDegree++;
            }

            double ratio = (double)highOutDegree / cfg.Blocks.Count;

            // The result is true only when at least 5% of blocks have 3 or more successors and
            // complexity is at least a third of the block count, using integer division. Example: 30
            // blocks need complexity of 10 or more and at least 2 such blocks.
            return ratio >= 0.05 && cfg.CyclomaticComplexity >= cfg.Blocks.Count / 3;
        }

        // ===================================================================
        // Helpers para decodificacion x86/x64 de referencia cruzada
        // ===================================================================

        /// <summary>
        /// Decodifica la longitud de una instruccion x86/x64 de forma simplificada.
        /// No es 100% preciso.
        /// Maneja prefijos (lock, rep, segment overrides, operand-size override, address-size override).
        /// </summary>
        private int DecodeInstructionLength(byte[] code, int offset)
        {
            if (offset >= code.Length) return 0;
            byte op = code[offset];

            // Saltar prefijos legacy
            int prefixLen = 0;
            // At most 4 legacy prefixes are accepted. A fifth makes the function return 1, so the
            // caller moves forward one byte and tries again.
            while (offset + prefixLen < code.Length && IsPrefix(code[offset + prefixLen]))
            {
                prefixLen++;
                if (prefixLen > 4) return 1; // Prefijos invalidos, forzar avance
            }

            // When only prefixes remain at the end of the buffer, they are consumed as one
            // instruction so decoding still moves forward.
            if (offset + prefixLen >= code.Length) return prefixLen > 0 ? prefixLen : 1;

            op = code[offset + prefixLen];

            // Opcodes de 2 bytes (escape 0x0F)
            if (op == 0x0F)
            {
                // A lone 0x0F at the end counts as prefixes plus one byte.
                if (offset + prefixLen + 1 >= code.Length) return prefixLen + 1;
                byte second = code[offset + prefixLen + 1];

                // Saltos condicionales cercanos 0x80-0x8F (6 bytes: 0F 8xn + rel32)
                if (second >= 0x80 && second <= 0x8F) return prefixLen + 6;

                // Conditional set SETcc 0x90-0x9F (3 bytes: 0F 9xn + modrm)
                if (second >= 0x90 && second <= 0x9F) return prefixLen + 3;

                // NOP multi-byte 0F 1F /0: non-default instruction, variable length
                if (second == 0x1F) return prefixLen + GetModRMLength(code, offset + prefixLen + 2) + 2;

                // Generic 2-byte: 0F xx + modrm + SIB + disp
                return prefixLen + 2 + GetModRMLength(code, offset + prefixLen + 2);
            }

            // Saltos condicionales 8-bit (2 bytes): 0x70-0x7F
            if (op >= 0x70 && op <= 0x7F) return prefixLen + 2;

            // Saltos incondicionales rel8: 0xEB (2 bytes)
            if (op == 0xEB) return prefixLen + 2;

            // Saltos incondicionales rel32: 0xE9 (5 bytes), CALL rel32: 0xE8 (5 bytes)
            if (op == 0xE8) return prefixLen + 5;
            if (op == 0xE9) return prefixLen + 5;

            // Saltos far: 0xEA (7 bytes en x86)
            if (op == 0xEA) return prefixLen + 7;

            // Loop variantes: 0xE0-0xE3 (2 bytes)
            if (op >= 0xE0 && op <= 0xE3) return prefixLen + 2;

            // RET: 0xC3 (1 byte), RET imm16: 0xC2 (3 bytes)
            if (op == 0xC3 || op == 0xCB) return prefixLen + 1;
            if (op == 0xC2 || op == 0xCA) return prefixLen + 3;

            // INT3: 0xCC (1 byte), INT imm8: 0xCD (2 bytes)
            if (op == 0xCC) return prefixLen + 1;
            if (op == 0xCD) return prefixLen + 2;

            // NOP: 0x90 (1 byte), NOP multi-byte: 0x66 0x90, 0x0F 1F 00 (variable)
            if (op == 0x90) return prefixLen + 1;

            // INC/DEC reg o REX: 0x40-0x4F, PUSH reg: 0x50-0x57, POP reg: 0x58-0x5F (1 byte + prefix)
            if (op >= 0x40 && op <= 0x5F) return prefixLen + 1;

            // MOV reg, imm8: 0xB0-0xB7 (2 bytes total)
            if (op >= 0xB0 && op <= 0xB7) return prefixLen + 2;

            // MOV reg, imm32/imm64: 0xB8-0xBF (5 bytes common, 10 bytes with REX.W)
            if (op >= 0xB8 && op <= 0xBF) return prefixLen + 5;

            // PUSH imm32: 0x68 (5 bytes)
            if (op == 0x68) return prefixLen + 5;

            // PUSH imm8: 0x6A (2 bytes)
            if (op == 0x6A) return prefixLen + 2;

            // Generic ModRM-based: most common add/or/adc/sbb/and/sub/xor/cmp
            if (op >= 0x00 && op <= 0x3F)
            {
                // In 0x00-0x3F the low 3 bits pick the form: 0-3 are r/m forms with ModRM, 4 is
                // AL,imm8 and 5 is eAX,imm32. Example: 0x05 gives 5 bytes and 0x04 gives 2.
                int variant = op % 8;
                if (variant <= 3) return prefixLen + 1 + GetModRMLength(code, offset + prefixLen + 1);
                if (variant == 4) return prefixLen + 2; // imm8
                if (variant == 5) return prefixLen + 5; // imm32
                // Variants 6 and 7 are one-byte opcodes here, including segment prefixes already
                // consumed by IsPrefix.
                return prefixLen + 1;
            }

            // Group 1 (immediate arithmetic): 0x80-0x83
            if (op >= 0x80 && op <= 0x83)
            {
                // Only 0x81 carries imm32. 0x80, 0x82 and 0x83 carry imm8.
                int imm = op == 0x81 ? 4 : 1;
                return prefixLen + 1 + GetModRMLength(code, offset + prefixLen + 1) + imm;
            }

            // TEST reg, rm: 0x84-0x85, XCHG: 0x86-0x87, MOV rm/reg: 0x88-0x8B, LEA: 0x8D
            if (op == 0x84 || op == 0x85) return prefixLen + 1 + GetModRMLength(code, offset + prefixLen + 1);
            if (op == 0x86 || op == 0x87) return prefixLen + 1 + GetModRMLength(code, offset + prefixLen + 1);
            if (op >= 0x88 && op <= 0x8B) return prefixLen + 1 + GetModRMLength(code, offset + prefixLen + 1);
            if (op == 0x8D) return prefixLen + 1 + GetModRMLength(code, offset + prefixLen + 1);

            // MOV AL/EAX, moffs: 0xA0-0xA3
            if (op == 0xA0) return prefixLen + 5;
            if (op == 0xA1) return prefixLen + 5;
            if (op == 0xA2) return prefixLen + 5;
            if (op == 0xA3) return prefixLen + 5;

            // MOV r/m8, imm8: 0xC6 (modrm + 1), MOV r/m32, imm32: 0xC7 (modrm + 4)
            if (op == 0xC6) return prefixLen + 1 + GetModRMLength(code, offset + prefixLen + 1) + 1;
            if (op == 0xC7) return prefixLen + 1 + GetModRMLength(code, offset + prefixLen + 1) + 4;

            // Group 3: 0xF6/0xF7 (TEST/NOT/NEG/MUL/DIV), Group 5: 0xFF (INC/DEC/JMP/CALL)
            // These follow standard ModRM rules
            if (op >= 0xD0 && op <= 0xD3)
            {
                // Shift/rotate group: D0/D1 (1 bit), D2/D3 (CL)
                return prefixLen + 1 + GetModRMLength(code, offset + prefixLen + 1);
            }

            if (op >= 0xF6 && op <= 0xF7)
            {
                int modLen = GetModRMLength(code, offset + prefixLen + 1);
                if (offset + prefixLen + 1 < code.Length)
                {
                    byte reg = (byte)((code[offset + prefixLen + 1] >> 3) & 7);
                    // Only /0 and /1 carry an immediate in this group, 1 byte for F6 and 4 for F7.
                    // The other reg values are ModRM only.
                    if (reg == 0 || reg == 1) // TEST r/m, imm
                    {
                        return prefixLen + 1 + modLen + (op == 0xF6 ? 1 : 4);
                    }
                }
                return prefixLen + 1 + modLen;
            }

            if (op == 0xFE || op == 0xFF)
                return prefixLen + 1 + GetModRMLength(code, offset + prefixLen + 1);

            // Default: asumir 1 byte (no decodificado)
            return prefixLen + 1;
        }

        /// <summary>
        /// Detecta si un byte es un prefijo legacy de x86/x64.
        /// </summary>
        private bool IsPrefix(byte b)
        {
            return b == 0xF0 // lock
                || b == 0xF2 // repne/repnz
                || b == 0xF3 // rep/repz
                || b == 0x2E || b == 0x36 || b == 0x3E || b == 0x26 || b == 0x64 || b == 0x65 // segment overrides
                || b == 0x66 // operand-size override
                || b == 0x67; // address-size override
        }

        /// <summary>
        /// Determina la longitud de la porcion ModRM + SIB + displacement
        /// en la instruccion que comienza en modrmOffset. Siguiendo la especificacion
        /// de la arquitectura x86.
        /// </summary>
        private int GetModRMLength(byte[] code, int modrmOffset)
        {
            // A missing ModRM byte counts as 0 so the caller never reads past the buffer. The
            // returned length can then run past the end.
            if (modrmOffset >= code.Length) return 0;
            byte modrm = code[modrmOffset];
            int mod = (modrm >> 6) & 3;
            int rm = modrm & 7;
            int len = 1; // ModRM byte

            // mod 3 selects a register operand, so there is no SIB byte and no displacement.
            if (mod == 3) return len; // Registro directo, sin SIB ni displacement

            // SIB byte?
            if (rm == 4)
            {
                len += 1;
                if (modrmOffset + 1 >= code.Length) return len;
                int sib = code[modrmOffset + 1] & 7;
                // SIB base 5 with mod 0 means no base register plus disp32.
                if (mod == 0 && sib == 5) len += 4; // SIB con base=5 y mod=0: displacement de 32 bits
            }

            // Displacement
            if (mod == 0 && rm == 5) len += 4;      // [disp32]
            else if (mod == 1) len += 1;             // [base + disp8]
            else if (mod == 2) len += 4;             // [base + disp32]
            // mod==0, rm!=5: no displacement

            return len;
        }

        /// <summary>
        /// Resuelve la direccion destino de un salto relativo (rel32 o rel8).
        /// </summary>
        private uint ResolveJumpTarget(byte[] code, int offset, uint baseAddress)
        {
            byte op = code[offset];

            // Jcc rel8 (0x70-0x7F)
            if (op >= 0x70 && op <= 0x7F)
            {
                // A truncated instruction yields 0. Callers only keep a target that lies inside
                // the code range or matches a block start, so 0 is normally dropped, except when
                // baseAddress is 0.
                if (offset + 1 >= code.Length) return 0;
                sbyte rel8 = (sbyte)code[offset + 1];
                // The target is relative to the end of the two-byte instruction, so 2 is added to
                // the offset. With base 0x1000, offset 0x10 and rel8 0xFE (-2), the target is
                // 0x1000 + 0x10 + 2 - 2 = 0x1010, a jump to itself. Working in long keeps a
                // negative displacement from wrapping before the final cast.
                return (uint)((long)baseAddress + offset + 2 + rel8);
            }

            // JMP rel8 (0xEB)
            if (op == 0xEB)
            {
                if (offset + 1 >= code.Length) return 0;
                sbyte rel8 = (sbyte)code[offset + 1];
                return (uint)((long)baseAddress + offset + 2 + rel8);
            }

            // JMP rel32 (0xE9), CALL rel32 (0xE8)
            if (op == 0xE9 || op == 0xE8)
            {
                // This guard needs bytes offset+1 through offset+4 to exist. Without it,
                // BitConverter.ToInt32 would throw near the end of the buffer.
                if (offset + 4 >= code.Length) return 0;
                int rel32 = BitConverter.ToInt32(code, offset + 1);
                // The displacement is read little-endian from the four bytes after the opcode and
                // counts from the end of the 5-byte instruction. With base 0x1000, offset 0 and
                // rel32 0x20, the target is 0x1025.
                return (uint)((long)baseAddress + offset + 5 + rel32);
            }

            // LOOPcc / JCXZ rel8 (0xE0-0xE3)
            if (op >= 0xE0 && op <= 0xE3)
            {
                if (offset + 1 >= code.Length) return 0;
                sbyte rel8 = (sbyte)code[offset + 1];
                return (uint)((long)baseAddress + offset + 2 + rel8);
            }

            // Any opcode not handled above, such as 0xEA far JMP, gets target 0. For a far JMP
            // this means no leader or edge is added for its destination.
            return 0;
        }

        /// <summary>
        /// Resuelve la direccion destino de un salto condicional de 2 bytes (0x0F 0x80-0x8F).
        /// </summary>
        private uint ResolveTwoByteJumpTarget(byte[] code, int offset, uint baseAddress)
        {
            // A near Jcc is 0F 8x followed by rel32, so bytes offset+2 through offset+5 must
            // exist.
            if (offset + 5 >= code.Length) return 0;
            int rel32 = BitConverter.ToInt32(code, offset + 2);
            // The target counts from the end of the 6-byte instruction. With base 0x1000, offset 4
            // and rel32 0x10, the target is 0x1000 + 4 + 6 + 0x10 = 0x101A.
            return (uint)((long)baseAddress + offset + 6 + rel32);
        }

        private int CountInstructions(byte[] blockCode)
        {
            int count = 0;
            int offset = 0;
            while (offset < blockCode.Length)
            {
                int len = DecodeInstructionLength(blockCode, offset);
                if (len <= 0) { offset++; continue; }
                count++;
                offset += len;
            }
            return count;
        }

        private int FindLastInstructionOffset(byte[] blockCode)
        {
            // A block with no decodable start returns 0, so the first byte is treated as the
            // terminator.
            int lastOffset = 0;
            int offset = 0;
            while (offset < blockCode.Length)
            {
                int len = DecodeInstructionLength(blockCode, offset);
                if (len <= 0) { offset++; continue; }
                // This tracks the start of the last decoded instruction. If the decoder's length
                // differs from the real one, the opcode checked in BuildEdges may not be the real
                // terminator.
                lastOffset = offset;
                offset += len;
            }
            return lastOffset;
        }

        /// <summary>
        /// Computa el diametro del CFG (la mayor distancia minima entre dos bloques).
        /// Util para decidir si el CFG es lo suficientemente grande para ser significativo.
        /// </summary>
        public double ComputeGraphDiameter(ControlFlowGraph cfg)
        {
            // Zero or one block gives diameter 0.
            if (cfg.Blocks.Count <= 1) return 0;

            // BFS desde cada nodo para encontrar la mayor distancia
            var blockMap = new Dictionary<uint, int>();
            for (int i = 0; i < cfg.Blocks.Count; i++)
                blockMap[cfg.Blocks[i].StartAddress] = i;

            int n = cfg.Blocks.Count;
            int maxDist = 0;

            // A BFS runs from every block, O(V·(V+E)). Distances follow edge direction, and
            // unreachable pairs are ignored rather than treated as infinite.
            for (int start = 0; start < n; start++)
            {
                int[] dist = new int[n];
                for (int i = 0; i < n; i++) dist[i] = -1;
                dist[start] = 0;

                var bfsQueue = new Queue<int>();
                bfsQueue.Enqueue(start);

                while (bfsQueue.Count > 0)
                {
                    int curr = bfsQueue.Dequeue();
                    foreach (var succ in cfg.Blocks[curr].Successors)
                    {
                        if (blockMap.ContainsKey(succ))
                        {
                            int succIdx = blockMap[succ];
                            if (dist[succIdx] < 0)
                            {
                                dist[succIdx] = dist[curr] + 1;
                                bfsQueue.Enqueue(succIdx);
                                // maxDist only grows when a new block is first reached, so it is
                                // the largest shortest-path distance found.
                                if (dist[succIdx] > maxDist) maxDist = dist[succIdx];
                            }
                        }
                    }
                }
            }

            return maxDist;
        }

        /// <summary>
        /// Devuelve las direcciones de inicio de los bloques basicos no alcanzables
        /// desde el bloque de entrada (dead-code).
        /// </summary>
        public List<uint> FindDeadCodeBlocks(ControlFlowGraph cfg)
        {
            // This relies on IsReachable set by MarkReachability. A graph that did not go through
            // Analyze has every block reporting false.
            return cfg.Blocks.Where(b => !b.IsReachable).Select(b => b.StartAddress).ToList();
        }
    }
}
